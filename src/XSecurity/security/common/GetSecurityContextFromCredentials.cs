using com.obrefen.basicx.security.auth.callback;
using com.obrefen.remote;
using com.obrefen.comm;

namespace com.obrefen.security.common
{
  /// <summary>
  /// Summary description for GetSecurityContext.
  /// </summary>
  public class GetSecurityContextFromCredentials : XCommand
  {
    private readonly Callback[] credentials;
    private readonly string[] serviceArgs;

    public static SecurityContext invoke(XRemoteCommandChannel channel,
                                         Callback[] credentials,
                                         string[] serviceArgs)
    {
      GetSecurityContextFromCredentials cmd =
        new GetSecurityContextFromCredentials(credentials, serviceArgs);
      // The result is cast to SecurityContext, so a non-null result of another type throws
      // InvalidCastException.
      return (SecurityContext)channel.invoke(cmd);
    }

    private GetSecurityContextFromCredentials(Callback[] credentials,
                                              string[] serviceArgs)
    {
      this.credentials = credentials;
      this.serviceArgs = serviceArgs;
    }

		/// <summary>
		/// param constructor for GetSecurityContextFromCredentials class
		/// </summary>
		/// <param name="context">XSerializationContext</param>
		public GetSecurityContextFromCredentials(XSerializationContext context)
			: base(context)
		{
			// Read order must match serialize: base fields through base(context), then
			// credentials, then serviceArgs.
			credentials = (Callback[]) context.read();
			serviceArgs = (string[]) context.read();
		}
		/// <summary>
		/// return credentials
		/// </summary>
		/// <returns>credentials</returns>
		public Callback[] getCredentials()
		{
			return credentials;
		}
		/// <summary>
		/// return service arguments
		/// </summary>
		/// <returns>service arguments</returns>
		public string[] getServiceArgs()
		{
			return serviceArgs;
		}
		/// <summary>
		/// Serializes the class
		/// <see cref="XCommand.serialize"/>
		/// </summary>
		public override void serialize(XSerializationContext context)
		{
			// The base fields go first; the deserializing constructor reads in this same order.
			base.serialize(context);
			context.write(credentials);
			context.write(serviceArgs);
		}
		/// <summary>
		/// XSerializer version number
		/// </summary>
		protected override int version()
		{			
			return 1;
		}
	
  }
}

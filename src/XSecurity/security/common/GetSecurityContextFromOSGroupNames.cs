using com.obrefen.basicx.security.auth.callback;
using com.obrefen.comm;
using com.obrefen.remote;
namespace com.obrefen.security.common
{
    /// <summary>
    /// Command carrying the user's callbacks, OS group names and service arguments; sent over a
    /// remote channel, whose reply is a SecurityContext.
    /// </summary>
    public class GetSecurityContextFromOSGroupNames : XCommand
    {
        /// <summary>
        /// Encapsulate the invocation of this command on the remote channel, returning the result.
        /// </summary>
        public static SecurityContext invoke(XRemoteCommandChannel channel, Callback[] who, string[] groupNames, string[] serviceArgs)
        {
            // The constructor is private, so this is the only way to build the command locally;
            // the receiving side rebuilds it through the serialization constructor.
            var cmd = new GetSecurityContextFromOSGroupNames(who, groupNames, serviceArgs);
            // A reply that is not a SecurityContext throws InvalidCastException here; a null reply
            // passes through as null.
            return (SecurityContext)channel.invoke(cmd);
        }

        private readonly Callback[] who;
        private readonly string[] groupNames;
        private readonly string[] serviceArgs;

        /// <summary>
        /// Creates a new getSecurityContextFromOSGroupNames command
        /// </summary>
        /// <param name="who">Callbacks identifying the user
        /// </param>
        /// <param name="groupNames">The user's OS group names
        /// </param>
        /// <param name="serviceArgs">Arguments for the security service
        /// </param>
        private GetSecurityContextFromOSGroupNames(Callback[] who, string[] groupNames, string[] serviceArgs)
        {
            this.who = who;
            this.groupNames = groupNames;
            this.serviceArgs = serviceArgs;
        }
        
        /// <summary>
        /// Version 1
        /// </summary>
        public GetSecurityContextFromOSGroupNames(XSerializationContext context)
            : base(context)
        {
            // Read order must match serialize: who, groupNames, serviceArgs.
            who = (Callback[])context.read();
            groupNames = (string[])context.read();
            serviceArgs = (string[])context.read();
        }

        public Callback[] getWho()
        {
            return who;
        }

        public string[] getGroupNames()
        {
            return groupNames;
        }
        public string[] getServiceArgs()
        {
            return serviceArgs;
        }
        public override void serialize(XSerializationContext context)
        {
            base.serialize(context);
            context.write(who);
            context.write(groupNames);
            context.write(serviceArgs);
        }

        /// <summary>
        /// Changing the written fields or their order needs a new version number.
        /// </summary>
        protected override int version()
        {
            // Used by serialization
            return 1;
        }
    }
}

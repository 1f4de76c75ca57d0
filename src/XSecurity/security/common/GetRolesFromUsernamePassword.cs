using System;
using com.obrefen.comm;

namespace com.obrefen.security.common
{
	/// <summary>
	/// Summary description for GetRolesFromUsernamePassword.
	/// </summary>
	public class GetRolesFromUsernamePassword : XCommand
	{
		/// <summary>
		/// Kept as a char array rather than a string so that clearPassword can zero it in place.
		/// </summary>
		private readonly string username;
		private readonly char[] password;

		/// <summary>
		/// constructor for GetRolesFromUsernamePassword class
		/// </summary>
		/// <param name="username">username</param>
		/// <param name="password">password</param>
		public GetRolesFromUsernamePassword(string username, char[] password)
		{
			this.username = username;
			this.password = password;
		}

		/// <summary>
		/// constructor for GetRolesFromUsernamePassword class
		/// </summary>
		/// <param name="context">XSerializationContext</param>
		public GetRolesFromUsernamePassword(XSerializationContext context)
			: base(context)
		{
			username = (string) context.read();
			// Read order must match serialize: base fields, username, then the password as a
			// string, converted back to a char array.
			password = ((string) context.read()).ToCharArray();

		}

		/// <summary>
		/// return username
		/// </summary>
		/// <returns>username</returns>
		public string getUsername()
		{
			return username;
		}

		/// <summary>
		/// return password
		/// </summary>
		/// <returns>password</returns>
		public char[] getPassword()
		{
			return password;
		}

        /// <summary>
        /// clear the password
        /// </summary>
        public void clearPassword()
        {
            if (password != null)
            {
                // Zeroes the same array that getPassword hands out, so callers holding it see the
                // cleared contents too.
                Array.Clear(password, 0, password.Length);
            }
        }

        /// <summary>
        /// destructor clears the password
        /// </summary>
        ~GetRolesFromUsernamePassword()
        {
            clearPassword();
        }

		/// <summary>
		/// Serializes the class
		/// <see cref="XCommand.serialize"/>
		/// </summary>
		public override void serialize(XSerializationContext context)
		{
			base.serialize(context);
			context.write(username);
			// The password travels as a plain string; the deserializing constructor reads it back
			// in this position.
			context.write(new string(password));
		}

		/// <summary>
		/// Tells the XSerialization framework the version number of
		/// this class.
		/// </summary>
		protected override int version()
		{
			return 1;
		}
	}
}

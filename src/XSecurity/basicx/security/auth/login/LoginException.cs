using System;

namespace com.obrefen.basicx.security.auth.login
{
  /// <summary>
  /// exceptions for login failures.
  /// </summary>
  public class LoginException : Exception
  {
		/// <summary>
		/// default constructor calls the superclass default constructor
		/// </summary>
		public LoginException() : base()
		{}

		/// <summary>
		/// specified constructor calls the superclass specified constructor
		/// </summary>
		/// <param name="msg">detail message from throwable stored
		///  for later retrieval by the Message property</param>
		public LoginException(string msg) : base(msg)
		{}

    /// <summary>
    /// specified constructor calls the superclass specified constructor
    /// </summary>
    /// <param name="msg">detail message from throwable stored for later retrieval by the Message property</param>
    /// <param name="cause">exception that caused this exception to be thrown</param>
    public LoginException(string msg, Exception cause)
      : base(msg, cause)
    { }
  }
}

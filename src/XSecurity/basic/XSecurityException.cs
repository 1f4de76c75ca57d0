/*
 * Extends SecurityException with two constructors that forward their arguments unchanged to the
 * base: one takes permission type and state, one a cause.
 */
using System;
using System.Security;

namespace com.obrefen.basic
{
  /// <summary>
  /// Summary description for SecurityException.
  /// </summary>
  public class XSecurityException : SecurityException
  {
    public XSecurityException(string message, Type permType, string state)
      : base(message, permType, state)
    {
    }

    public XSecurityException(string message, Exception cause)
      : base(message, cause)
    {
    }
  }
  
}

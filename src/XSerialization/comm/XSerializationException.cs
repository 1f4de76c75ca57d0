/*
 * Exception raised when serialization cannot resolve a type tag or type, or cannot build or write
 * a value.
 */
using System;

namespace com.obrefen.comm
{
	/// <summary>
	/// Summary description for XSerializationException.
	/// </summary>
	public class XSerializationException : ApplicationException
	{
		public XSerializationException(string msg) : base(msg)
		{
		}

		/// <summary>
		/// The cause may be null, as when a type lookup fails without catching an exception.
		/// </summary>
		public XSerializationException(String msg, Exception cause) : base(msg, cause)
		{
		}
	}
}

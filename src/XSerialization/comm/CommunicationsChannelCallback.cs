using System;
using System.Collections.Specialized;

namespace com.obrefen.comm
{
	/// <summary>
	///  Callback for incoming traffic
	/// </summary>
	public interface CommunicationsChannelCallback
	{
		/// <summary>
		/// @param parameters - string list of parameters between the sender and receiver.
		/// @return Result of request.  A null value will result in an empty
		/// return value.
		/// </summary>
		/// <remarks>
		///  This runs in the listener's thread.
		///  Results will be returned to the sender, which is synchronously
		///  waiting.
		/// </remarks>
		StringCollection receive( StringCollection parameters, DateTime timeStamp );
	}
}

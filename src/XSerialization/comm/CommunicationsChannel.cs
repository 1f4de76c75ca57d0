using System;
using System.Collections;
using System.Collections.Specialized;

namespace com.obrefen.comm
{
	/// <summary>
	/// Service implementing access to an IPC or RPC mechanism. 
	///
	/// Implementations can call across various boundaries - processes, address spaces
	/// or machines.
	/// </summary>
	/// <remarks>
	/// This is a transactional API.  The user sends a list of messages to
	/// a particular location (host:port), and this returns a list of responses.
	/// </remarks>
	public interface CommunicationsChannel
	{
		/// <summary>
		/// Sends information to the specified host:port.
		/// It waits for the
		/// result, and returns the result.  This is a synchronous method.
		/// 
		/// The results are what are returned by CommunicationsChannelCallback.receive(..).
		/// </summary>
		StringCollection send( String host, int port, 
			StringCollection parameters );
			
		/// <summary>
		/// Sends information to the specified host:port.
		/// It waits for the
		/// result, and returns the result.  This is a synchronous method.
		/// 
		/// The results are what are returned by CommunicationsChannelCallback.receive(..).
		///
		/// Parameters in encode should be randomized in order to make simple address
		/// transformation or guessing harder.
		/// </summary>
		/// <param name="encode">
		/// A list of indices which should be random offset encoded before sending.
		/// </param>
		StringCollection send( String host, int port, 
			StringCollection parameters, ArrayList encode );
		
		/// <summary>
		///  Begin listening for incoming client connections.
		/// </summary>
		/// <param name="port"> The port to listen on.</param>
		void startListener( int port, CommunicationsChannelCallback callback );
		
		/// <summary>
		/// Halt listening for incoming client connections.
		/// </summary>
		void stopListener();
	}
}

using System.Collections;
using com.obrefen.comm;

namespace com.obrefen.remote
{
	/// <summary>
	/// XRemoteCommandChannel is a wrapper for an XRemote. It accepts commands to execute on the remote host.
	/// Presently it is a wrapper for the DotNet implementation of CommunicationsChannel.
	/// </summary>
	/// 
	public class XRemoteCommandChannel
	{
		private readonly string host;
		private readonly int port;

		private readonly CommunicationsChannel commChannel = CommunicationsChannelImpl.getInstance();

		public XRemoteCommandChannel(string host, int port)
		{
			this.host = host;
			this.port = port;
		}

		public string getHost()
		{
			return host;
		}

		public int getPort()
		{
			return port;
		}

		/// <summary>
		/// Invoke explicitly passes down a command object that the software will serialize into a command 
		/// suitable for an XPC base command execution. 
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		public object invoke(XCommand command)
		{
			// Filled during writing with the entry index of each value the command writes through
			// writeEncoded. It is sent along with the strings.
			ArrayList encodeObjects = new ArrayList();
			System.Collections.Specialized.StringCollection sendStrings = XSerializationContext.writeObject(command, encodeObjects);
			System.Collections.Specialized.StringCollection receiveStrings = commChannel.send(host, port, sendStrings, encodeObjects);
			// If the reply holds an exception written by writeAsException, readObject throws it
			// instead of returning.
			return XSerializationContext.readObject(receiveStrings);
		}
	}
}

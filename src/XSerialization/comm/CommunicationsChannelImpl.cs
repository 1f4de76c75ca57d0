using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace com.obrefen.comm
{
	/// <summary>
	/// The socket-based implementation of a communications channel.
	/// 
	/// Once a channel is instantiated, one would write:
	///   channel.startListener( port, callback );
	///   
	/// where port is an integer and callback is an instance of
	/// CommunicationsChannelCallback that is written by the user:
	///   class MyCallback : CommunicationsChannelCallback {
	///     StringCollection receive( StringCollection parameters, DateTime stamp )
	///     {
	///        // process information here
	///        // return 0-length StringCollection or null if no answer to send
	///     }
	///   }
	///   
	///   @see com.obrefen.comm.CommunicationsChannel
	///   @see com.obrefen.comm.CommunicationsChannelCallback
	/// </summary>
	public class CommunicationsChannelImpl : CommunicationsChannel
	{

		/// <summary>
		///  The singleton instance.
		/// </summary>
		private static CommunicationsChannel theInstance = null;

		/// <summary>
		///  The singleton instance.
		/// </summary>
		public static CommunicationsChannel getInstance()
		{
			if( theInstance == null )
				theInstance = new CommunicationsChannelImpl();
			return theInstance;
		}

		/// <summary>
		///  The callback, if startListener has been called.
		/// </summary>
		private CommunicationsChannelCallback callback;
		
		/// <summary>
		///  The thread in which the receiving happens.
		/// </summary>
		private Thread listenerThread;
		
		/// <summary>
		///  The socket that is being listened on, if applicable.
		/// </summary>
		private Socket serverSocket;

		
		private static System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
		
		
		/// <summary>
		/// Protected constructor, to use the getInstance() method.
		/// </summary>
		protected CommunicationsChannelImpl() {
		}
		
		/// <summary>
		/// Wire format, both ways: each line is Base64 of UTF-8 text plus a newline; a message is a
		/// timestamp line, a count line, then that many lines. For example, two parameters make
		/// four lines.
		/// </summary>
		public StringCollection send( String host, int port, StringCollection parameters ) {
			return send( host, port, parameters, null );
		}
		
		/// <summary>
		/// Sends information to the specified host:port.
		/// It waits for the
		/// result, and returns the result.  This is a synchronous method.
		/// 
		/// The results are what is returned by CommunicationsChannelCallback.receive(..).
		/// </summary>
		/// <param name="encode">
		/// A list of indices which should be random offset encoded before sending.
		/// </param>
		public StringCollection send( String host, int port,
			StringCollection parameters, ArrayList encode ) {
			//  Connect to host
			Socket sock = null;
			try {
				// A null encode list means no parameter is random-encoded; Contains compares boxed
				// ints, so the list must hold int indices.
				if( encode == null )
					encode = new ArrayList();
					
				IPAddress dest;
				// Only the literal "localhost" is special-cased; any other host must be an IP
				// literal, since IPAddress.Parse does no name lookup.
				if( host.Equals("localhost"))
					dest = IPAddress.Loopback;
				else
					dest = IPAddress.Parse(host);
				IPEndPoint endpoint = new IPEndPoint( dest, port );
				sock = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
				sock.Connect( endpoint );
			
				//  Send the time in the first parameter, and mention the
				//  number of parameters to follow
				String time = System.DateTime.Now.ToString( "s" );
				println(time, sock );
				if( parameters != null ) {
					println( parameters.Count.ToString(), sock );
					for( int i = 0; i < parameters.Count; i++ ) {
						println( parameters[i], sock, encode.Contains(i) );
					}
				} else {
					println( "0", sock );
				}
				
				//  Now read the result: timestamp (ignored), # of params
				//  and the params.
				//  read the header
				sock.Shutdown( SocketShutdown.Send );
				// Shutting down the send direction lets the listener's readLine see end of stream;
				// the reply stamp is compared but the result is not used.
				String retStamp = readLine(sock);
				
				//  check this belongs to the action we were just doing, but ignore
				//  the possibility of mixed-up stamps
				bool ignore = time.Equals(retStamp);
				
				String nStr = readLine( sock );
				// readLine returns null on error, so a missing or bad count makes int.Parse throw,
				// reported below as XSerializationException.
				int n = int.Parse( nStr );
				StringCollection result = new StringCollection();
				while( n-- > 0 ) {
					//  parameters
					result.Add( readLine(sock) );
				}
				
				sock.Close();
				
				//  return the result
				return result;
				
			} catch( Exception e ) {
				// Every failure closes the socket and reaches the caller wrapped, with host and
				// port in the message.
				Console.Out.WriteLine( "Exception in send(): " + e );
				Console.Out.WriteLine(e.StackTrace);
				if( sock != null )
					sock.Close();
				//  the caller learns that no result came back, and why
				throw new XSerializationException( "send() to " + host + ":" + port + " failed: " + e.Message, e );
			}
		}
		
		/// <summary>
		///  Begin listening for incoming client connections.
		/// </summary>
		/// <param name="port"> The port to listen on.</param>
		public void startListener( int port, CommunicationsChannelCallback callback ) {
			// Bound to loopback only, so only local clients can connect.
			serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
			IPEndPoint endpoint = new IPEndPoint( IPAddress.Loopback, port );
			serverSocket.Bind(endpoint);
			serverSocket.Listen(1); // accept connections from now on, not only once the thread runs
			this.callback = callback;
			listenerThread = new Thread(new ThreadStart(run));
			listenerThread.Name = "CommChannel";
			listenerThread.Start();
		}
		
		/// <summary>
		/// Halt listening for incoming client connections.
		/// </summary>
		public void stopListener() {
			// Clearing the callback ends run's loop at its next check; closing the socket below
			// breaks a blocking Accept.
			callback = null;
			if( listenerThread != null )
				try {
				listenerThread.Interrupt();
			} catch( Exception e ) {}
			//  closing the socket ends a wait in Accept and frees the port
			if( serverSocket != null )
				try {
				serverSocket.Close();
			} catch( Exception e ) {}
		}
		
		/// <summary>
		/// Listens for incoming requests, passes them to the handler, gets
		/// the reply and sends the reply.
		/// </summary>
		private void run() {
			//  start listening for connections
			CommunicationsChannelCallback receiver;
			// The callback is copied once per connection, so a concurrent stopListener cannot null
			// it mid-request.
			while( (receiver = callback) != null ) {
				Socket request;
				try {
					serverSocket.Listen(1);
					request = serverSocket.Accept();
				} catch( Exception e ) {
					// Accept throws once serverSocket is closed, which is how stopListener ends
					// this loop.
					break;
				}
				
				//  process request
				processRequest( request, receiver );
			}
			try {
				serverSocket.Close();
			} catch( Exception e ) {}
		}
		
		/// <summary>
		///  Processes a single request.
		/// </summary>
		private void processRequest( Socket request, CommunicationsChannelCallback receiver ) {
			try {
				//  read the stamp
				String time = readLine(request);
				// A stamp that does not parse throws, and the request is closed without a reply.
				System.DateTime reqTime = System.DateTime.Parse(time);
				//  and the parameters
				String nStr = readLine( request );
				int n = int.Parse( nStr );
				StringCollection v = new StringCollection();
				while( n-- > 0 ) {
					//  parameters
					v.Add( readLine(request) );
				}
				
				//  now process
				StringCollection result =  receiver.receive( v, reqTime );
				
				//  and return the result:
				println( time, request );
				//  send the number of parameters
				if( result != null ) {
					// The reply echoes the request's stamp, then the count; a null result sends a
					// count of "0".
					println( result.Count.ToString(), request );
					for( int i = 0; i < result.Count; i++ ) {
						println( result[i], request );
					}
				} else {
					println( "0" , request );
				}
				
				//  close
				request.Close();
				
			} catch( Exception e ) {
				Console.Out.WriteLine( "Exception: " + e );
				Console.Out.WriteLine(e.StackTrace);
				// Closing on failure lets the client's readLine hit end of stream instead of
				// waiting.
				request.Close();
			}
		}
		

		/// <summary>Reads a line, returning null on a problem</summary>
		public static String readLine( Socket socket ) {
			try {
				byte[] bytes = new byte[4096];
				int n = 0;
				byte[] one = new byte[1];
				// End of stream becomes 0xff, a stop marker that never occurs in Base64 text or as
				// the newline.
				if( socket.Receive(one) == 0 )
					one[0] = (byte)0xff;
				while( one[0] != (byte)0xff && one[0] != (byte)'\n' ) {
					// The buffer grows by 4096 bytes whenever it is full, for example from 4096 to
					// 8192 on the 4097th byte.
					if( n >= bytes.GetLength(0) ) {
						byte[] newBytes = new byte[bytes.GetLength(0) + 4096];
						Array.Copy(bytes, 0, newBytes, 0, n );
						bytes = newBytes;
					}
					bytes[n++] = one[0];
					if( socket.Receive(one) == 0 )
						one[0] = (byte)0xff;
				}

				// The newline is not stored; only the Base64 bytes before it are decoded as UTF-8.
				bytes = Base64.decode(bytes,0,n);
				return new String( enc.GetChars(bytes) );
				
			} catch( Exception e ) {
				Console.Out.WriteLine( "Exception in readLine: " + e );
				Console.Out.WriteLine(e.StackTrace);
				return null;
			}
			
		}

		public static void println( String str, Socket socket ) {
			println( str, socket, false );
		}
		
		/// <summary>
		/// With specialEncoding, bytes are random-encoded before Base64; readLine only
		/// Base64-decodes, so such values reach the receiver still random-encoded.
		/// </summary>
		public static void println( String str, Socket socket, bool specialEncoding) {
			byte[] n = new byte[]{(byte)'\n'};
			try {
				byte[] bytes = enc.GetBytes(str);
				if( specialEncoding == true ) {
					bytes = RandomEncoder.encode(bytes);
				}
				// Base64 output contains no newline, so the newline sent after it always marks the
				// end of the line.
				bytes = Base64.encode(bytes);
				// Send errors are logged and swallowed, so the caller is not told when a line
				// failed.
				socket.Send(bytes);
				socket.Send(n);
			} catch( Exception e ) {
				Console.Out.WriteLine( "Exception in println: " + e );
				Console.Out.WriteLine(e.StackTrace);
			}
		}
	}
}

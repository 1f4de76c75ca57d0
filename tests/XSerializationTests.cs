/*
 * Checks that XSerializationContext turns objects into a sequence of strings and back: plain
 * values, arrays, Hashtables, registered security types and exceptions, along with Base64 and a
 * loopback communications channel. RoundTrip passes writeObject's output straight to readObject,
 * so each of its assertions covers both directions at once. Serializers.initialize is called
 * before security types are written. The channel test starts a listener, sends once, and stops it
 * in finally before probing the port.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using com.obrefen.comm;
using com.obrefen.procmgr.permission;
using com.obrefen.basic.security;
using com.obrefen.security.common;
using com.obrefen.security.serializers;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    public class XSerializationTests
    {
        private static object RoundTrip(object o)
        {
            return XSerializationContext.readObject(XSerializationContext.writeObject(o));
        }

        [Fact]
        public void ValuesSurviveWriteAndRead()
        {
            Assert.Equal("text", RoundTrip("text"));
            // An empty string and null are checked separately, so the round trip must keep them
            // apart.
            Assert.Equal("", RoundTrip(""));
            Assert.Null(RoundTrip(null));
            // The boxed int must come back as an int, since Assert.Equal compares it with 42 as an
            // int.
            Assert.Equal(42, RoundTrip(42));
            Assert.Equal(true, RoundTrip(true));
            Assert.Equal('c', RoundTrip('c'));
            // The empty middle element checks that an empty string inside an array is neither
            // dropped nor merged with its neighbours.
            Assert.Equal(new[] { "a", "", "b" }, RoundTrip(new[] { "a", "", "b" }));
            var table = (Hashtable)RoundTrip(new Hashtable { { "k", "v" }, { "n", 7 } });
            Assert.Equal("v", table["k"]);
            // Values of different types in one Hashtable each keep their type: 7 comes back as an
            // int, not a string.
            Assert.Equal(7, table["n"]);
        }

        [Fact]
        public void XSerializableTypesSurviveWriteAndRead()
        {
            // The security types below are written only after this call; the service test's
            // provider string names the same Serializers class.
            Serializers.initialize();
            var perms = new Permissions();
            perms.add(ProcMgrPermission.Admin);
            var context = new SecurityContextImpl(perms);
            context.setAttribute("name", "alice");

            // The permissions travel with the context: Admin is written, and the context read back
            // still implies BackupAndRestore.
            var read = (SecurityContext)RoundTrip(context);
            Assert.Equal("alice", read.getAttribute("name"));
            Assert.True(read.hasPermission(ProcMgrPermission.BackupAndRestore));

            var sent = new GetRolesFromUsernamePassword("bob", "pw".ToCharArray());
            var command = (GetRolesFromUsernamePassword)RoundTrip(sent);
            Assert.Equal("bob", command.getUsername());
            Assert.Equal("pw", new string(command.getPassword()));
            // Written again, a command read back gives the same strings, its version among them
            Assert.Equal(XSerializationContext.writeObject(sent).Cast<string>(), XSerializationContext.writeObject(command).Cast<string>());
        }

        [Fact]
        public void AnExceptionIsThrownWhenReadBack()
        {
            // The strings carry the exception, and readObject throws it instead of returning a
            // value, with the message prefixed by RemoteException.
            StringCollection written = XSerializationContext.writeAsException(new InvalidOperationException("boom"));

            // ThrowsAny also accepts a subclass of XSerializationException.
            var e = Assert.ThrowsAny<XSerializationException>(() => XSerializationContext.readObject(written));
            Assert.Equal("RemoteException: boom", e.Message);
        }

        [Fact]
        public void Base64RoundTrip()
        {
            // Non-ASCII characters, a newline and a NUL byte make sure encoding does not depend on
            // the text content.
            byte[] data = Encoding.UTF8.GetBytes("any bytes \u00e9\u4e2d\n\0");
            byte[] encoded = Base64.encode(data);

            // encode's bytes, read as ASCII, must equal the framework's Base64 string for the same
            // data.
            Assert.Equal(Convert.ToBase64String(data), Encoding.ASCII.GetString(encoded));
            Assert.Equal(data, Base64.decode(encoded));
        }

        /// <summary>
        /// Echo returns each string upper-cased and in order, so the reply shows that the listener
        /// got the strings and answered them.
        /// </summary>
        private class Echo : CommunicationsChannelCallback
        {
            public StringCollection receive(StringCollection parameters, DateTime timeStamp)
            {
                var answer = new StringCollection();
                foreach (string s in parameters)
                {
                    answer.Add(s.ToUpperInvariant());
                }
                return answer;
            }
        }

        [Fact]
        public void ChannelSendsToAListenerOnLoopback()
        {
            int port = TestSupport.FreePort();
            CommunicationsChannel channel = CommunicationsChannelImpl.getInstance();
            channel.startListener(port, new Echo());
            try
            {
                // send returns the listener's answer; comparing both elements checks their order
                // as well as their content.
                StringCollection answer = channel.send("localhost", port, new StringCollection { "one", "two" });
                Assert.Equal(new[] { "ONE", "TWO" }, new[] { answer[0], answer[1] });
            }
            finally
            {
                // Stopping in finally frees the port even if the send fails.
                channel.stopListener();
            }
            // Stopped, the listener no longer takes connections on its port
            using (var client = new TcpClient())
            {
                Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, port));
            }
        }
    }
}

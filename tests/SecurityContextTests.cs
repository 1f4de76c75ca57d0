/*
 * Checks that security contexts give the expected names and permissions, both in this process and
 * from a separate mono service process over loopback TCP. The constructor reads the whole group
 * file before appending to it, and Dispose writes that copy back, so any other change made to the
 * file during a test is lost as well. Running these tests needs write access to /etc/group.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.obrefen.procmgr.permission;
using com.obrefen.security.client;
using com.obrefen.security.common;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// Security contexts: LocalAuthorization in this process, and the stand-in security service
    /// through the example program.  Root is made a member of the administrators' group by a line
    /// the test adds to /etc/group and takes out again.
    /// </summary>
    public class SecurityContextTests : IDisposable
    {
        /// <summary>
        /// Root's membership in this group is what the root context below depends on for Admin.
        /// </summary>
        private const string AdminGroup = "Obrefen CalveLor Process Manager Administrators";
        private readonly string savedGroups = File.ReadAllText("/etc/group");

        public SecurityContextTests()
        {
            // The entry ends with its own newline so the file keeps one group per line.
            File.AppendAllText("/etc/group", AdminGroup + ":x:64123:root\n");
        }

        public void Dispose()
        {
            File.WriteAllText("/etc/group", savedGroups);
        }

        [Fact]
        public void LocalAuthorizationMapsTheUsersGroupsToRoles()
        {
            // setProvider changes the factory for the whole process, so each create call below
            // uses local authorization.
            SecurityContextFactory.setProvider("LocalAuthorization[:0]");

            SecurityContext current = SecurityContextFactory.create();
            Assert.Equal(Environment.UserName, current.getAttribute("name"));
            // The display name is expected as the host name, a backslash, then the user name.
            Assert.Equal(Dns.GetHostName() + @"\" + Environment.UserName, current.getAttribute("displayname"));
            Assert.True(current.hasPermission(ProcMgrPermission.BackupAndRestore));
            Assert.False(current.hasPermission(ProcMgrPermission.LaunchJobManager));

            // Given a callback handler with a user name and password, create returns a context for
            // that user instead of the current one.
            SecurityContext nobody = SecurityContextFactory.create(new NonInteractiveCallbackHandler("nobody", "pw".ToCharArray()));
            Assert.Equal("nobody", nobody.getAttribute("name"));
            Assert.False(nobody.hasPermission(ProcMgrPermission.BackupAndRestore));

            SecurityContext root = SecurityContextFactory.create(new NonInteractiveCallbackHandler("root", "pw".ToCharArray()));
            Assert.True(root.hasPermission(ProcMgrPermission.Admin));
        }

        [Fact]
        public void TheSecurityServiceAnswersOverLoopback()
        {
            int port = TestSupport.FreePort();
            // The service gets the port and user-to-role pairs as arguments: alice maps to Admin,
            // bob to Operator.
            var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} alice=Admin bob=Operator",
                Path.Combine(TestSupport.OutDir, "SecurityService.exe"), port));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process service = Process.Start(psi))
            {
                try
                {
                    // Reading the first line blocks until the service reports it is listening, so
                    // the clients below do not connect too early.
                    Assert.StartsWith("Listening on", service.StandardOutput.ReadLine());
                    // The provider is wrapped in quotes so the example receives address, port and
                    // serializers class name as one argument.
                    string provider = string.Format("\"127.0.0.1[:{0}] com.obrefen.security.serializers.Serializers\"", port);

                    var alice = TestSupport.Run("SecurityExample.exe", null, provider, "alice", "secret");
                    Assert.Equal(0, alice.ExitCode);
                    Assert.Contains("current user: " + Environment.UserName + " BackupAndRestore=True", alice.Output);
                    Assert.Contains("credentials: alice BackupAndRestore=True", alice.Output);

                    // bob is run without a password argument, and his Operator role still gives
                    // BackupAndRestore=False.
                    Assert.Contains("credentials: bob BackupAndRestore=False", TestSupport.Run("SecurityExample.exe", null, provider, "bob").Output);

                    var mallory = TestSupport.Run("SecurityExample.exe", null, provider, "mallory", "x");
                    // A user unknown to the service makes the example exit with 1 and report a
                    // LoginException.
                    Assert.Equal(1, mallory.ExitCode);
                    Assert.Contains("credentials: mallory refused (LoginException)", mallory.Output);
                }
                finally
                {
                    // Killing in finally stops the service even when an assertion fails, so it
                    // does not keep holding the port.
                    service.Kill();
                }
            }
        }
    }
}

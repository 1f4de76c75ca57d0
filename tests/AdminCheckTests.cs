/*
 * Runs AdminCheck.exe as the test's own user, expecting exit code 0, and a copy of it as the user
 * nobody through runuser, expecting 255.
 */
using System.IO;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    public class AdminCheckTests
    {
        [Fact]
        public void RootIsAnAdministrator()
        {
            Assert.Equal(0, TestSupport.Run("AdminCheck.exe", null).ExitCode);
        }

        [Fact]
        public void AnOrdinaryUserIsNot()
        {
            // Without runuser the test returns early and counts as passed.
            if (!File.Exists("/usr/sbin/runuser") && !File.Exists("/sbin/runuser"))
            {
                return;
            }
            // A copy in a folder that any user can read
            string dir = TestSupport.NewFolder();
            try
            {
                foreach (string file in new[] { "AdminCheck.exe", "Identity.dll" })
                {
                    File.Copy(Path.Combine(TestSupport.OutDir, file), Path.Combine(dir, file));
                }
                var psi = new System.Diagnostics.ProcessStartInfo("runuser",
                    "-u nobody -- mono \"" + Path.Combine(dir, "AdminCheck.exe") + "\"");
                psi.UseShellExecute = false;
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    p.WaitForExit();
                    Assert.Equal(255, p.ExitCode);
                }
            }
            finally
            {
                // Removes the copy even when the process start or the assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}

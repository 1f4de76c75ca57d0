using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The programs share out/ (Logs/Inventory.log, the registry): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupRestoreSuite.Tests
{
    /// <summary>What a program started by a test did.</summary>
    public class RunResult
    {
        public int ExitCode;
        public string Output;
    }

    public static class TestSupport
    {
        /// <summary>out/, where the suite's assemblies and native stand-ins are built.</summary>
        public static readonly string OutDir = Path.GetDirectoryName(typeof(TestSupport).Assembly.Location);

        /// <summary>A new empty folder, removed by the caller.</summary>
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets a new folder
            // name.
            string dir = Path.Combine(Path.GetTempPath(), "brtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A loopback port that nothing listens on</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped again, so nothing
            // listens on the port returned.
            var finder = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            finder.Start();
            int port = ((System.Net.IPEndPoint)finder.LocalEndpoint).Port;
            finder.Stop();
            return port;
        }

        /// <summary>Start one of out/'s programs with mono, as its user does.</summary>
        public static RunResult Run(string exe, IDictionary<string, string> env, params string[] args)
        {
            // Only the program path is quoted. Callers must quote any argument that contains
            // spaces.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(OutDir, exe) + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // The programs run in out/, where they share Logs/Inventory.log.
            psi.WorkingDirectory = OutDir;
            if (env != null)
            {
                foreach (var pair in env)
                {
                    // Added to the inherited environment, replacing any variable with the same
                    // name.
                    psi.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            using (var p = Process.Start(psi))
            {
                // stderr is drained at the same time as stdout. Reading one after the other could
                // block if the child fills the other pipe.
                var stderr = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Output is all of stdout followed by all of stderr, not interleaved.
                return new RunResult { ExitCode = p.ExitCode, Output = stdout + stderr.Result };
            }
        }
    }
}

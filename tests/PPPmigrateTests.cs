using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// PPPmigrate.exe started with mono on a system32 folder, registry values and a Network Agent
    /// data folder that the test makes.
    /// </summary>
    public class PPPmigrateTests : IDisposable
    {
        private const string InstallationKey = @"SOFTWARE\Obrefen\Documents On Demand\CurrentVersion\Installation";
        private const string CpaKey = @"SOFTWARE\CPA_HOME";

        /// <summary>
        /// These are the files each module moves. xmedpr35.xmp belongs to both ppp and ep.
        /// </summary>
        private static readonly Dictionary<string, string[]> ModuleFiles = new Dictionary<string, string[]>
        {
            { "cpa", new[] { "PAdmin.properties", "PrinterList.xml", "PrinterOverride.properties" } },
            { "ppp", new[] { "FFPMPro.exe.config", "xmedpr35.xmp", "Ticket.config" } },
            { "ep", new[] { "xmedpr35.xmp", "xmedpr35EZ.xmp" } },
            { "netagent", new[] { "agent.db" } },
        };

        private readonly string root = TestSupport.NewFolder();
        /// <summary>
        /// This maps each file name to the single folder it lives in, so the shared xmedpr35.xmp
        /// has one place.
        /// </summary>
        private readonly Dictionary<string, string> places = new Dictionary<string, string>();
        private readonly string dataDir;
        private readonly Dictionary<string, string> env;

        public PPPmigrateTests()
        {
            foreach (string folder in new[] { "win/system32", "ff", "app", "cpa", "na", "data" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
            }
            string system32 = Path.Combine(root, "win", "system32");
            foreach (string f in ModuleFiles["cpa"]) places[f] = system32;
            places["FFPMPro.exe.config"] = places["Ticket.config"] = Path.Combine(root, "ff");
            places["xmedpr35.xmp"] = places["xmedpr35EZ.xmp"] = Path.Combine(root, "app");
            places["agent.db"] = Path.Combine(root, "na");
            foreach (var place in places)
            {
                File.WriteAllText(Path.Combine(place.Value, place.Key), "original " + place.Key);
            }
            // A restore that includes cpa is expected to start PAOverride.exe from this folder.
            // The log it leaves behind is then checked.
            File.Copy(Path.Combine(TestSupport.OutDir, "PAOverride.exe"), Path.Combine(root, "cpa", "PAOverride.exe"));
            // Closing a key writes it where PPPmigrate.exe reads it
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallationKey))
            {
                key.SetValue("A_XDODDIR", Path.Combine(root, "ff"));
                key.SetValue("FixedDirectory", Path.Combine(root, "app"));
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CpaKey))
            {
                key.SetValue("CPAinstallLocation", Path.Combine(root, "cpa"));
            }
            dataDir = Path.Combine(root, "data");
            env = new Dictionary<string, string>
            {
                { "SystemRoot", Path.Combine(root, "win") }, { "NAADMIN_DATA", Path.Combine(root, "na") }
            };
        }

        public void Dispose()
        {
            // Passing false means a key that is already gone does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrefen\Documents On Demand", false);
            Registry.LocalMachine.DeleteSubKeyTree(CpaKey, false);
            Directory.Delete(root, true);
        }

        private RunResult Run(params string[] args)
        {
            return TestSupport.Run("PPPmigrate.exe", env, args);
        }

        private static string[] FilesOf(string module)
        {
            // An empty module means all modules: the distinct union of the lists, which is 3 + 3 +
            // 1 + 1 = 8 files, because ep adds only xmedpr35EZ.xmp.
            return module == "" ? ModuleFiles.Values.SelectMany(f => f).Distinct().ToArray() : ModuleFiles[module];
        }

        [Theory]
        [InlineData("cpa")]
        [InlineData("ppp")]
        [InlineData("ep")]
        [InlineData("netagent")]
        [InlineData("")]
        public void BackupCopiesTheModuleFilesIntoDataDir(string module)
        {
            var r = Run("--action=backup", "--moduleName=" + module, "--dataDir=" + dataDir, "--verbose");

            Assert.True(r.ExitCode == 0, r.Output);
            // dataDir must hold exactly the module's files and nothing more.
            Assert.Equal(FilesOf(module).OrderBy(f => f), Directory.GetFiles(dataDir).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Theory]
        [InlineData("cpa")]
        [InlineData("ppp")]
        [InlineData("ep")]
        [InlineData("netagent")]
        [InlineData("")]
        public void RestorePutsTheModuleFilesBack(string module)
        {
            // Every file is backed up, but only the chosen module's originals are deleted.
            Assert.Equal(0, Run("--action=backup", "--dataDir=" + dataDir).ExitCode);
            foreach (string f in FilesOf(module))
            {
                File.Delete(Path.Combine(places[f], f));
            }

            var r = Run("--action=restore", "--moduleName=" + module, "--dataDir=" + dataDir, "--verbose");

            Assert.True(r.ExitCode == 0, r.Output);
            foreach (string f in FilesOf(module))
            {
                Assert.Equal("original " + f, File.ReadAllText(Path.Combine(places[f], f)));
            }
            string record = Path.Combine(root, "cpa", "PAOverride.log");
            // PAOverride.log is expected only for cpa or all modules. It is polled up to 50 times
            // at 100 ms, about 5 seconds, because it may appear after PPPmigrate.exe has exited.
            if (module == "cpa" || module == "")
            {
                for (int wait = 0; wait < 50 && !File.Exists(record); wait++)
                {
                    Thread.Sleep(100);
                }
                Assert.StartsWith("PAOverride.exe /s", File.ReadAllText(record));
            }
            else
            {
                Assert.False(File.Exists(record));
            }
        }

        [Fact]
        public void MigrateIsNotImplementedForAnyModule()
        {
            var r = Run("--action=migrate", "--dataDir=" + dataDir, "--verbose");

            Assert.Equal(0, r.ExitCode);
            // Migrate prints "Migrate Not Impl" on 8 lines and reports Network Agent as not
            // migrated, yet still exits 0.
            Assert.Equal(8, r.Output.Split('\n').Count(l => l.Contains("Migrate Not Impl")));
            Assert.Contains("Network Agent Not Migrated", r.Output);
        }

        [Fact]
        public void CheckedMistakesEndWithExitOne()
        {
            // Each checked mistake (no dataDir, a missing dataDir, an unknown action) prints its
            // message and exits with 1.
            var noDataDir = Run("--action=backup");
            Assert.Equal(1, noDataDir.ExitCode);
            Assert.Contains("Invalid Or No --dataDir Specified", noDataDir.Output);

            var missing = Run("--action=backup", "--dataDir=" + Path.Combine(root, "nothere"));
            Assert.Equal(1, missing.ExitCode);
            Assert.Contains("--dataDir Specified Does Not Exist", missing.Output);

            var unknown = Run("--action=rescue", "--dataDir=" + dataDir);
            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("Unknown Action Type Specified: rescue", unknown.Output);
        }
    }
}

/*
 * Adds test targets to a copy of the shipped configuration and runs BackupRestore.exe as a
 * separate process, with installDir, configFile and TEMP pointed into the test's folders. Each
 * test then checks exit codes, console output, zip contents and the files left behind. The
 * constructor seeds installDir for the plugin target and writes the config. Run puts the two
 * settings ahead of each test's arguments, and Entries lists a zip's entry names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// BackupRestore.exe started with mono on a product that the test defines in a copy of the
    /// shipped BackupRestoreConfig.xml.
    /// </summary>
    public class BackupRestoreJobTests : ProductFolderTest
    {
        /// <summary>
        /// Single quotes keep the XML inside a verbatim string, where "" stands for one double
        /// quote. The &amp;amp; stands for &amp;, so the noisy command's shell sees 1&gt;&amp;2 and
        /// writes 200000 'e' characters to stderr. The ${installDir} and ${dataDir} placeholders
        /// are left for BackupRestore to expand. In broken, the echo after ';' shows whether
        /// execution went on past the failed copy, and a and b depend on each other.
        /// </summary>
        internal const string ProductTargets = @"
    <target name='demo'>
      <modules>
        <module purpose='backup'>copy ${installDir}/data.txt ${dataDir}</module>
        <module purpose='restore'>copy ${dataDir}/data.txt ${installDir}</module>
      </modules>
    </target>
    <target name='cpa'><modules><module purpose='backup'>Exec::CPA</module></modules></target>
    <target name='ext'><modules><module purpose='backup'>/bin/sh -c ""exit 3""</module></modules></target>
    <target name='noisy'><modules><module purpose='backup'>/bin/sh -c ""head -c 200000 /dev/zero | tr '\0' e 1>&amp;2""</module></modules></target>
    <target name='broken'><modules><module purpose='backup'>copy ${installDir}/nofile ${dataDir};echo after the failure</module></modules></target>
    <target name='a' dependencies='b'><modules><module purpose='backup'>echo a</module></modules></target>
    <target name='b' dependencies='a'><modules><module purpose='backup'>echo b</module></modules></target>
";

        private readonly string config;

        public BackupRestoreJobTests()
        {
            // These are files for the cpa plugin target, and PluginModuleRunsThePluginClass
            // expects them in the backup as cpa/fonts.zip and cpa/cpa.jar.
            Directory.CreateDirectory(Path.Combine(installDir, "fonts"));
            File.WriteAllText(Path.Combine(installDir, "fonts", "a.ttf"), "font");
            File.WriteAllText(Path.Combine(installDir, "cpa.jar"), "jar");
            config = WriteConfig(root, ProductTargets);
        }

        /// <summary>The shipped configuration with the given targets added</summary>
        internal static string WriteConfig(string dir, string targets)
        {
            // Inserts the targets in front of every occurrence of the exact text "  </targets>"
            // (two spaces first). A shipped file without that text would be copied unchanged, with
            // no test targets.
            string shipped = File.ReadAllText(Path.Combine(TestSupport.OutDir, "BackupRestoreConfig.xml"));
            string path = Path.Combine(dir, "config.xml");
            File.WriteAllText(path, shipped.Replace("  </targets>", targets + "  </targets>"));
            return path;
        }

        private RunResult Run(params string[] args)
        {
            // TEMP is set to root, and the tests look for backupWorkarea there.
            var all = new List<string> { "--installDir=" + installDir, "--configFile=" + config };
            all.AddRange(args);
            return TestSupport.Run("BackupRestore.exe", new Dictionary<string, string> { { "TEMP", root } }, all.ToArray());
        }

        private static List<string> Entries(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                // ToList reads the names before the archive is disposed.
                return archive.Entries.Select(e => e.FullName).ToList();
            }
        }

        [Fact]
        public void HelpIsTheDefaultOperation()
        {
            var r = TestSupport.Run("BackupRestore.exe", null);

            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Usage: BackupRestore.exe", r.Output);
            Assert.Contains("Completed help with no problems.", r.Output);
        }

        [Fact]
        public void BackupZipsEachModuleUnderInstallDirBackups()
        {
            var r = Run("--operation=backup", "--product=demo");

            Assert.Equal(0, r.ExitCode);
            // With no saveFile the zip goes to installDir/Backups as ffbackup_demo_ followed by
            // the local date as yyyyMMdd and then _1.zip.
            string zip = Path.Combine(installDir, "Backups", string.Format("ffbackup_demo_{0:yyyyMMdd}_1.zip", DateTime.Now));
            // Ordinal order puts Inventory.log first, because 'I' (73) sorts before 'd' (100).
            Assert.Equal(new[] { "Inventory.log", "demo/data.txt" }, Entries(zip).OrderBy(e => e, StringComparer.Ordinal));
            Assert.False(Directory.Exists(Path.Combine(root, "backupWorkarea", "assembly")));
            // The inventory is read from the Logs folder under TestSupport.OutDir, not from the
            // zip.
            string inventory = File.ReadAllText(Path.Combine(TestSupport.OutDir, "Logs", "Inventory.log"));
            Assert.Contains("Operation      : backup", inventory);
            Assert.Contains("STATUS         : CompletedSuccessfully", inventory);
        }

        [Fact]
        public void RestorePutsTheFilesBack()
        {
            string zip = Path.Combine(root, "saved.zip");
            // Backs up to a known file, then changes data.txt, so that only the restore can bring
            // back the expected "precious" text.
            Assert.Equal(0, Run("--operation=backup", "--product=demo", "--saveFile=" + zip).ExitCode);
            File.WriteAllText(Path.Combine(installDir, "data.txt"), "damaged");

            var r = Run("--operation=restore", "--product=demo", "--saveFile=" + zip);

            Assert.Equal(0, r.ExitCode);
            Assert.Contains("Completed restore with no problems.", r.Output);
            Assert.Equal("precious", File.ReadAllText(Path.Combine(installDir, "data.txt")));

            // An entry that leads out of the work area is not written there
            string stray = Path.Combine(root, "stray.zip");
            using (var archive = ZipFile.Open(stray, ZipArchiveMode.Create))
            {
                // This entry's path climbs two folders up. FileUtility.UnZip compares its full
                // path with the destination and throws before anything is written.
                archive.CreateEntry("../../escaped.txt");
            }
            var refused = Run("--operation=restore", "--product=demo", "--saveFile=" + stray);
            Assert.Equal(220, refused.ExitCode);
            Assert.Contains("Zip entry ../../escaped.txt of " + stray + " lies outside", refused.Output);
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
        }

        [Fact]
        public void ValidateReportsUnresolvedDependencies()
        {
            // The unedited config must first validate with 0, so the later exit code 2 comes only
            // from the added dependency.
            Assert.Equal(0, Run("--validate").ExitCode);

            // This replacement relies on ProductTargets writing the demo tag exactly as <target
            // name='demo'>.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<target name='demo'>", "<target name='demo' dependencies='gone'>"));
            var r = Run("--validate");

            Assert.Equal(2, r.ExitCode);
            Assert.Contains("Unresolved dependency gone (referenced by demo)", r.Output);
        }

        [Fact]
        public void VerboseListsTheFinalSettings()
        {
            // --noExecute keeps the run from backing up, and the "{0}" check shows that the
            // settings title was formatted.
            var r = Run("--operation=backup", "--product=demo", "--verbose", "--noExecute");

            Assert.Contains("Final set of default/command-line setting keys and values:", r.Output);
            Assert.Contains("product = demo", r.Output);
            Assert.DoesNotContain("{0}", r.Output);
        }

        [Fact]
        public void NoExecuteChangesNothing()
        {
            var r = Run("--operation=backup", "--product=demo", "--noExecute");

            Assert.Equal(0, r.ExitCode);
            Assert.False(Directory.Exists(Path.Combine(installDir, "Backups")));
            Assert.False(Directory.Exists(Path.Combine(root, "backupWorkarea")));
        }

        [Fact]
        public void ExecuteWithErrorsGoesOnPastAFailingStep()
        {
            // Both runs expect exit code 200. Only the echo after the failed copy, which appears
            // in the second run, shows that --executeWithErrors went on.
            var stopped = Run("--operation=backup", "--product=broken", "--saveFile=" + Path.Combine(root, "b.zip"));
            Assert.Equal(200, stopped.ExitCode);
            Assert.Contains("Aborting this request.", stopped.Output);
            Assert.DoesNotContain("after the failure", stopped.Output);

            var goneOn = Run("--operation=backup", "--product=broken", "--saveFile=" + Path.Combine(root, "b.zip"), "--executeWithErrors");
            Assert.Equal(200, goneOn.ExitCode);
            Assert.Contains("Ignoring problem.", goneOn.Output);
            Assert.Contains("after the failure", goneOn.Output);
        }

        [Fact]
        public void ExternalCommandFailureIsABrightSideProblem()
        {
            var r = Run("--operation=backup", "--product=ext", "--saveFile=" + Path.Combine(root, "e.zip"));

            // The shell's exit status 3 appears in the message, and the run ends with 100 rather
            // than 0.
            Assert.Equal(100, r.ExitCode);
            Assert.Contains("Failed executing command \"/bin/sh\".  Error is: 3", r.Output);
            Assert.Contains("Completed (backup) with bright-side problems", r.Output);

            // A command that fills its error pipe runs to its end
            var noisy = Run("--operation=backup", "--product=noisy", "--saveFile=" + Path.Combine(root, "n.zip"));
            Assert.Equal(0, noisy.ExitCode);
            // The whole stderr text must reach the output, not just part of it.
            Assert.Contains(new string('e', 200000), noisy.Output);
        }

        [Fact]
        public void MissingTargetAbortsWithAdvice()
        {
            var r = Run("--operation=backup", "--product=nosuch");

            // An unknown target and a circular dependency both end with exit code 3.
            Assert.Equal(3, r.ExitCode);
            Assert.Contains("Configuration references unknown backup or restore components.", r.Output);
            Assert.Contains("nosuch", r.Output);
            Assert.Contains("Aborting this request.", r.Output);
        }

        [Fact]
        public void CircularDependencyIsNoted()
        {
            var r = Run("--operation=backup", "--product=a");

            Assert.Equal(3, r.ExitCode);
            Assert.Contains("b <=> a", r.Output);
        }

        [Fact]
        public void UnknownArgumentAndMissingConfigurationAreReported()
        {
            Assert.Contains("Unknown command-line argument \"colour\".", Run("--colour=red").Output);

            // Run is bypassed here, so the missing configFile is the only setting given.
            var r = TestSupport.Run("BackupRestore.exe", null, "--configFile=" + Path.Combine(root, "none.xml"));
            Assert.Contains(Path.Combine(root, "none.xml") + " Not Found.", r.Output);
        }

        [Fact]
        public void PluginModuleRunsThePluginClass()
        {
            string zip = Path.Combine(root, "cpa.zip");
            var r = Run("--operation=backup", "--product=cpa", "--saveFile=" + zip);

            Assert.Equal(0, r.ExitCode);
            Assert.Contains("cpa/fonts.zip", Entries(zip));
            Assert.Contains("cpa/cpa.jar", Entries(zip));
        }
    }
}

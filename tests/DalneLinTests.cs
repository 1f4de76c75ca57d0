/*
 * Exercises DalneLinUtilities in four ways. First, the example program runs as a separate process
 * for a real backup and then a restore. Second, the dialogs are opened on an STA thread from
 * DialogDriver.OnGuiThread while the driver answers them from its queue and records the proposed
 * names and captions. Third, ProcessUtil launches BackupRestore.exe under different options.
 * Fourth, the options and command-line parsing are checked. root and installDir come from the
 * ProductFolderTest base, and the tests expect installDir to hold data.txt with the text
 * "precious".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Obrefen.CalveLor.BackupRestore;
using Obrefen.CalveLor.BackupRestoreUtil;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// DalneLinUtilities under Xvfb: the example program, the dialogs (answered by DialogDriver),
    /// the launchers and the options.
    /// </summary>
    public class DalneLinTests : ProductFolderTest
    {
        /// <summary>
        /// This is in the same yyyyMMdd form as the date part of the backup names the dialog
        /// proposes.
        /// </summary>
        private readonly string today = DateTime.Now.ToString("yyyyMMdd");

        [Fact]
        public void ExampleBacksUpAndRestoresWithItsProgressWindow()
        {
            // The example with BackupRestore.exe beside it and a configuration defining the product
            string app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            // The example needs BackupRestore.exe, the plugin and support libraries, and their
            // configs beside it.
            foreach (string file in new[] { "DalneLinExample.exe", "DalneLinExample.exe.config", "DalneLinUtilities.dll",
                "DalneLinUtilities.dll.config", "BackupRestore.exe", "BackupRestore.exe.config", "PluginActionClasses.dll",
                "log4net.dll", "libkernel32.so" })
            {
                File.Copy(Path.Combine(TestSupport.OutDir, file), Path.Combine(app, file));
            }
            // The configuration holding ProductTargets is moved next to the example under the name
            // BackupRestoreConfig.xml.
            File.Move(BackupRestoreJobTests.WriteConfig(root, BackupRestoreJobTests.ProductTargets), Path.Combine(app, "BackupRestoreConfig.xml"));
            string zip = Path.Combine(root, "saved.zip");
            // TEMP points into root, so anything written to the temporary folder is removed with
            // the test folder.
            var env = new Dictionary<string, string> { { "TEMP", root } };
            Func<string, RunResult> run = operation => TestSupport.Run(Path.Combine(app, "DalneLinExample.exe"), env,
                "--operation=" + operation, "--product=demo", "--installDir=" + installDir, "--saveFile=" + zip);

            var backup = run("backup");
            // The output is passed as the assert message, so a failing run shows what the program
            // printed.
            Assert.True(backup.ExitCode == 0, backup.Output);
            Assert.Contains("result 0", backup.Output);
            Assert.True(File.Exists(zip));

            // data.txt is deleted so that restore has to bring it back from the zip.
            File.Delete(Path.Combine(installDir, "data.txt"));
            var restore = run("restore");
            Assert.True(restore.ExitCode == 0, restore.Output);
            Assert.Equal("precious", File.ReadAllText(Path.Combine(installDir, "data.txt")));
        }

        [Fact]
        public void FailingOperationShowsTheMonitorsMessageBox()
        {
            // DefaultConfigurationFile is static. It is swapped for this test and restored in
            // finally so later tests see the old file.
            string previousConfig = BackupRestore.DefaultConfigurationFile;
            BackupRestore.DefaultConfigurationFile = BackupRestoreJobTests.WriteConfig(root, BackupRestoreJobTests.ProductTargets);
            try
            {
                var boxes = DialogDriver.OnGuiThread(() =>
                {
                    using (var driver = new DialogDriver(DialogDriver.Press("OK")))
                    {
                        // The "broken" product makes the backup end with problems. The driver
                        // presses OK on the resulting message box and records the box's title in
                        // Seen.
                        ProcessUtil.LaunchCommand("broken", "backup", Path.Combine(root, "b.zip"), installDir, "broken backup");
                        return driver.Seen;
                    }
                });
                Assert.Equal(new[] { "Completed backup with some problems; specify verbose to see details." }, boxes);
            }
            finally
            {
                BackupRestore.DefaultConfigurationFile = previousConfig;
            }
        }

        [Fact]
        public void BackupDialogProposesTheNextNameAndAddsZip()
        {
            // Because a _1 file already exists in installDir, the dialog is expected to propose
            // _2.
            File.WriteAllText(Path.Combine(installDir, "ffbackup_P_" + today + "_1.zip"), "");
            string chosen = Path.Combine(root, "mine");
            List<string> seen = null;

            string result = DialogDriver.OnGuiThread(() =>
            {
                using (var driver = new DialogDriver(DialogDriver.Choose(chosen)))
                {
                    // The driver types root/mine, and the returned path gains ".zip".
                    string answer = DalneLinDialogs.RequestBackupFileLocation(installDir, "P");
                    seen = driver.Seen;
                    return answer;
                }
            });

            Assert.Equal(new[] { "ffbackup_P_" + today + "_2.zip" }, seen);
            Assert.Equal(chosen + ".zip", result);
            // Cancel makes the method return an empty string.
            Assert.Equal("", DialogDriver.OnGuiThread(() =>
            {
                using (new DialogDriver(DialogDriver.Press("Cancel")))
                {
                    return DalneLinDialogs.RequestBackupFileLocation(installDir, "P");
                }
            }));
        }

        [Fact]
        public void RestoreDialogAsksAgainForANonZipFile()
        {
            string zip = Path.Combine(root, "saved.zip");
            File.WriteAllText(zip, "");
            List<string> seen = null;

            string result = DialogDriver.OnGuiThread(() =>
            {
                // The steps are answered in order. First data.txt is chosen, which is not a zip.
                // Then the error box is answered with Retry. Finally the zip is chosen. seen[1]
                // therefore holds the error box's title.
                using (var driver = new DialogDriver(DialogDriver.Choose(Path.Combine(installDir, "data.txt")),
                    DialogDriver.Press("Retry"), DialogDriver.Choose(zip)))
                {
                    string answer = DalneLinDialogs.RequestRestoreFileLocation(installDir);
                    seen = driver.Seen;
                    return answer;
                }
            });

            Assert.Equal(zip, result);
            Assert.Equal("Save File must be a zip file", seen[1]);

            // The upper-case .ZIP extension is accepted. The queued Cancel would answer any
            // further dialog that opened.
            string upper = Path.Combine(root, "OLDER.ZIP");
            File.WriteAllText(upper, "");
            Assert.Equal(upper, DialogDriver.OnGuiThread(() =>
            {
                using (new DialogDriver(DialogDriver.Choose(upper), DialogDriver.Press("Cancel")))
                {
                    return DalneLinDialogs.RequestRestoreFileLocation(installDir);
                }
            }));
            Assert.Equal("", DialogDriver.OnGuiThread(() =>
            {
                using (new DialogDriver(DialogDriver.Press("Cancel")))
                {
                    return DalneLinDialogs.RequestRestoreFileLocation(installDir);
                }
            }));
        }

        [Fact]
        public void GoodBackupLocationKeepsAnExistingFileAndAsksAgainForANonZipName()
        {
            string existing = Path.Combine(installDir, "data.txt");
            // An existing file is returned with no dialog, which is why this call runs without the
            // GUI thread or a driver.
            Assert.Equal(existing, DalneLinDialogs.RequestGoodBackupFileLocation(installDir, existing, "P"));

            string chosen = Path.Combine(root, "good.zip");
            string result = DialogDriver.OnGuiThread(() =>
            {
                using (var driver = new DialogDriver(DialogDriver.Choose(chosen)))
                {
                    // bad.txt is not a zip name, so a file dialog opens. Unanswered being 0 shows
                    // that it consumed the single queued step.
                    string answer = DalneLinDialogs.RequestGoodBackupFileLocation(installDir, Path.Combine(root, "bad.txt"), "P");
                    Assert.Equal(0, driver.Unanswered);
                    return answer;
                }
            });
            Assert.Equal(chosen, result);
        }

        [Fact]
        public void InterferingProcessAsksRetryOrCancel()
        {
            // When no process has the given name, the method returns false without opening a
            // dialog.
            Assert.False(ProcessUtil.InterferingProcessesRunning(new[] { "no-such-process" }));

            // A real process named "sleep" is started, and it is killed in finally if it is still
            // running.
            using (Process sleeper = Process.Start("sleep", "60"))
            {
                try
                {
                    List<string> seen = null;
                    bool stop = DialogDriver.OnGuiThread(() =>
                    {
                        using (var driver = new DialogDriver(DialogDriver.Press("Cancel")))
                        {
                            // The "Active Processes" box is answered with Cancel, and the method
                            // then returns true.
                            bool answer = ProcessUtil.InterferingProcessesRunning(new[] { "sleep" });
                            seen = driver.Seen;
                            return answer;
                        }
                    });
                    Assert.True(stop);
                    Assert.Equal(new[] { "Active Processes" }, seen);
                }
                finally
                {
                    if (!sleeper.HasExited)
                    {
                        sleeper.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// The configuration adds a 'slow' target running /bin/sleep 20 to ProductTargets, which
        /// the wait-time test relies on.
        /// </summary>
        private Dictionary<string, string> LaunchArgs(string product, string saveFile)
        {
            return new Dictionary<string, string>
            {
                { "operation", "backup" }, { "product", product }, { "saveFile", saveFile }, { "installDir", installDir },
                { "configFile", BackupRestoreJobTests.WriteConfig(root, BackupRestoreJobTests.ProductTargets +
                    "<target name='slow'><modules><module purpose='backup'>/bin/sleep 20</module></modules></target>") }
            };
        }

        [Fact]
        public void LaunchCommandRunsBackupRestoreAsAnExternalCommand()
        {
            string cmd = Path.Combine(TestSupport.OutDir, "BackupRestore.exe");
            var options = new Dictionary<string, string> { { "createNoWindow", "True" }, { "maxWaitTime", "5" }, { "Surpress LaunchCommand", "False" } };
            string zip = Path.Combine(root, "external.zip");

            Assert.Equal(0, ProcessUtil.LaunchCommand(cmd, LaunchArgs("demo", zip), options));
            Assert.True(File.Exists(zip));

            // A run with much output ends on its own; a failing run gives its exit code
            Assert.Equal(0, ProcessUtil.LaunchCommand(cmd, LaunchArgs("noisy", Path.Combine(root, "noisy.zip")), options));
            // An unknown product makes the external command exit with 3, and that exit code is
            // returned as is.
            Assert.Equal(3, ProcessUtil.LaunchCommand(cmd, LaunchArgs("nosuch", Path.Combine(root, "nosuch.zip")), options));

            // With maxWaitTime set to 0, the slow target's run does not finish in time and ends in
            // an ApplicationException whose message contains "failed".
            options["maxWaitTime"] = "0";
            var e = Assert.Throws<ApplicationException>(() => ProcessUtil.LaunchCommand(cmd, LaunchArgs("slow", Path.Combine(root, "slow.zip")), options));
            Assert.Contains("failed", e.Message);

            // With "Surpress LaunchCommand" set, the program path is never run, so a missing path
            // still returns 0. The saveFile gets the text "No content.".
            options["Surpress LaunchCommand"] = "True";
            string placeholder = Path.Combine(root, "placeholder.zip");
            Assert.Equal(0, ProcessUtil.LaunchCommand(Path.Combine(root, "no-such-program"), LaunchArgs("demo", placeholder), options));
            Assert.Equal("No content.", File.ReadAllText(placeholder).Trim());
        }

        [Fact]
        public void OptionsAndArgumentsOverrideDefaults()
        {
            // With no arguments and no options, the defaults are backup, FFEP and the output
            // folder as installDir.
            var defaults = DalneLinOptionsUtils.GetOperationConfiguration(new string[0], new Dictionary<string, string>());
            Assert.Equal("backup", defaults["operation"]);
            Assert.Equal("FFEP", defaults["product"]);
            Assert.Equal(TestSupport.OutDir, defaults["installDir"]);

            var options = new Dictionary<string, string> { { "product", "PPP" }, { "saveFile", "/x.zip" }, { "maxWaitTime", "5" } };
            // Options override the defaults, and arguments override options, so saveFile goes from
            // /x.zip to /y.zip.
            var settings = DalneLinOptionsUtils.GetOperationConfiguration(new[] { "--saveFile=/y.zip", "--operation=restore" }, options);
            Assert.Equal("PPP", settings["product"]);
            Assert.Equal("/y.zip", settings["saveFile"]);
            Assert.Equal("restore", settings["operation"]);

            var e = Assert.Throws<ApplicationException>(() => DalneLinOptionsUtils.GetOperationConfiguration(new[] { "--colour=red" }, options));
            Assert.Contains("Command line parameter 'colour' with value 'red' is unrecognized.", e.Message);

            Assert.Empty(DalneLinOptionsUtils.GetToolOptions("NoSuchSection"));
        }

        [Fact]
        public void CommandLineParserRules()
        {
            // This is the BackupRestoreUtil parser, not the BackupRestore one, and its error
            // wording differs.
            var parser = new Obrefen.CalveLor.BackupRestoreUtil.CommandLineParser
            {
                DefaultSettings = new Dictionary<string, string> { { "product", "FFEP" }, { "verbose", "False" }, { "saveFile", null } }
            };

            Assert.Equal("FFEP", parser.ParseCommandline()["product"]);
            // The value is split at the first '=' only, giving "a=b". "stray" has no leading --
            // and is ignored without an error.
            var parsed = parser.ParseCommandline("--product=a=b", "--verbose", "stray");
            Assert.Equal("a=b", parsed["product"]);
            Assert.Equal("True", parsed["verbose"]);
            Assert.False(parser.ParseCommandline(true, "--verbose").ContainsKey("saveFile"));
            // The unknown flag and the unknown key are reported together in one exception.
            var e = Assert.Throws<ApplicationException>(() => parser.ParseCommandline("--loud", "--colour=red"));
            Assert.Contains("Command line flag 'loud' is unrecognized.", e.Message);
            Assert.Contains("Command line parameter 'colour' with value 'red' is unrecognized.", e.Message);

            // ValidKeys narrows the accepted names, so verbose is refused even though it has a
            // default.
            parser.ValidKeys = new List<string> { "product" };
            Assert.Throws<ApplicationException>(() => parser.ParseCommandline("--verbose"));
        }
    }
}

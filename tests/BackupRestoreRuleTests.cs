/*
 * Checks the rules the BackupRestore jobs rest on by building ConfigSettings rooted in a folder
 * from TestSupport.NewFolder, which Dispose deletes recursively. xUnit makes a new instance of the
 * class for each test, so every test gets its own folder. Action lists from GetActions and
 * CreateActions are run against RecordingContext, which keeps only the command strings, so the
 * order of the echo commands shows the order the targets ran in. The two configuration formats are
 * checked by saving to XML under that folder, reading the file back and comparing fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrefen.CalveLor.BackupRestore;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// The rules the BackupRestore jobs rest on: target order, guards, interpolation, names, and
    /// the configuration formats.
    /// </summary>
    public class BackupRestoreRuleTests : IDisposable
    {
        /// <summary>Records the commands that actions give it</summary>
        private class RecordingContext : IExecutionContext
        {
            /// <summary>
            /// DoCommand appends the command and its arguments joined by spaces, then trims. With
            /// no arguments, "echo top" becomes "echo top " and is trimmed back to "echo top", so
            /// expected strings need no trailing space.
            /// </summary>
            public List<string> Commands = new List<string>();
            public ConfigSettings Settings { get; set; }
            public CompletionStatus Failed { get; set; }
            public void DoCommand(string command, params string[] args) { Commands.Add((command + " " + string.Join(" ", args)).Trim()); }
            /// <summary>
            /// The other members do nothing or return fixed values, so commands are the only thing
            /// a test can observe. LastResult is always 0, so any action that checks it sees
            /// success.
            /// </summary>
            public void DoZip(string zipFileName, string sourceDir) { }
            public void DoUnZip(string zipFileName, string destDir) { }
            public void DoCopy(string sourceFilePath, string destDir) { }
            public void DoDelete(string path) { }
            public void DoEcho(string message) { }
            public void MakeInventoryEntry(string label, string entry) { }
            public void MakeInventoryEntry(string label, string entryFormat, params object[] args) { }
            public void DoVerifyInventory(string field, string expectedValue) { }
            public string CurrentDirectory { get; set; }
            public string Operation { get; set; }
            public int LastResult { get { return 0; } }
            public string LastStdOut { get { return null; } }
            public string LastStdErr { get { return null; } }
            public void Completed(string note) { }
        }

        private readonly string root = TestSupport.NewFolder();

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// tempDir is root/assembly, and other tests depend on that. ${dataDir} resolves under it,
        /// and the guard test writes Inventory.log there. saveFile is the only part that varies
        /// between callers, including null and "".
        /// </summary>
        private ConfigSettings NewSettings(string saveFile)
        {
            return new ConfigSettings(new Dictionary<string, string>
            {
                { "installDir", root }, { "rootDir", root }, { "tempDir", Path.Combine(root, "assembly") },
                { "saveFile", saveFile }, { "product", "demo" }, { "operation", "backup" }, { "commandLine", "" },
                { "machineName", "m" }
            });
        }

        /// <summary>
        /// dependencies is a comma-separated list of target names, or null for none. The one backup
        /// module runs "echo &lt;name&gt;", so the recorded commands give the run order.
        /// </summary>
        private static Target EchoTarget(string name, string dependencies)
        {
            return new Target(name, dependencies,
                new ModuleDescriptor { Purpose = "backup", Cmd = "echo " + name });
        }

        [Fact]
        public void DependenciesRunFirstAndCyclesAreNoted()
        {
            // The graph is top→mid→low, then x and y depend on each other, and diamond depends on
            // both mid and low.
            var cfg = new BackupRestoreConfiguration("rules",
                EchoTarget("top", "mid"), EchoTarget("mid", "low"), EchoTarget("low", null),
                EchoTarget("x", "y"), EchoTarget("y", "x"), EchoTarget("diamond", "mid,low"));
            var factory = new BaseActionFactory(NewSettings("s.zip"));
            var ec = new RecordingContext();

            // Only echo commands are compared, so any other commands the action list produces do
            // not affect the order check.
            cfg.GetActions(factory, "top", "backup").ForEach(a => a(ec));

            // Dependencies run before their dependents, and each runs once.
            Assert.Equal(new[] { "echo low", "echo mid", "echo top" }, ec.Commands.Where(c => c.StartsWith("echo")));
            Assert.Empty(factory.MissingReferences);

            // A dependency shared by a target and its other dependency is no cycle
            ec = new RecordingContext();
            // low is reached both directly and through mid, yet it is expected only once and
            // before mid.
            cfg.GetActions(factory, "diamond", "backup").ForEach(a => a(ec));
            Assert.Equal(new[] { "echo low", "echo mid", "echo diamond" }, ec.Commands.Where(c => c.StartsWith("echo")));
            Assert.Empty(factory.MissingReferences);

            // Only building the actions is enough for the cycle to be recorded as "y <=> x";
            // nothing is run.
            cfg.GetActions(factory, "x", "backup");
            Assert.Equal(new[] { "y <=> x" }, factory.MissingReferences);

            // The target argument can name several targets separated by commas. A name with no
            // definition lands in MissingReferences.
            cfg.GetActions(factory, "top,nothere", "restore");
            Assert.Contains("nothere", factory.MissingReferences);
        }

        [Fact]
        public void VersionGuardRunsItsActionsOnlyWhenTheInventoryMatches()
        {
            var settings = NewSettings("s.zip");
            Directory.CreateDirectory(settings.TempDir);
            // The guard reads "Field : value" lines from Inventory.log in TempDir. Here the
            // Version field is 5.4.2.
            File.WriteAllLines(Path.Combine(settings.TempDir, "Inventory.log"),
                new[] { "Product        : demo", "Version        : 5.4.2" });
            var factory = new BaseActionFactory(settings);
            int ran = 0;
            var guarded = new List<Action<IExecutionContext>> { ec => ran++ };

            // The pattern is a regular expression: 5\.4\..* matches 5.4.2, so the guarded action
            // runs once.
            factory.CreateGuardAction("demo", guarded, "Version", @"5\.4\..*")(new BaseExecutionContext(settings));
            Assert.Equal(1, ran);

            // "6.0" does not match 5.4.2, and there is no Build line at all, so neither guard runs
            // its actions and the count stays at 1.
            factory.CreateGuardAction("demo", guarded, "Version", "6.0")(new BaseExecutionContext(settings));
            factory.CreateGuardAction("demo", guarded, "Build", ".*")(new BaseExecutionContext(settings));
            Assert.Equal(1, ran);
        }

        [Fact]
        public void SettingsAreInterpolatedIntoCommands()
        {
            var settings = NewSettings("s.zip");
            var factory = new BaseActionFactory(settings);

            // A known key is replaced by its setting, so ${installDir} becomes root. An unknown
            // placeholder is left exactly as written.
            Assert.Equal("copy " + root + "/a.txt ${unknown}",
                factory.InterpolateStrings("copy ${installDir}/a.txt ${unknown}", settings));

            var ec = new RecordingContext();
            factory.Plugins = new Dictionary<string, PluginDescriptor>();
            // ${dataDir} is resolved per module: tempDir joined with "mod", which gives
            // root/assembly/mod. The whole command becomes "copy root/assembly/mod/f root".
            factory.CreateActions("mod", "copy ${dataDir}/f ${installDir}", false).ForEach(a => a(ec));
            Assert.Contains("copy " + Path.Combine(root, "assembly", "mod") + "/f " + root, ec.Commands);
        }

        [Fact]
        public void PackageNameTakesTheFirstFreeNumber()
        {
            // With no saveFile, the package goes to root/Backups and is named
            // ffbackup_<product>_<yyyyMMdd>_<n>.zip, starting at n = 1.
            var factory = new BaseActionFactory(NewSettings(null));
            string first = string.Format("ffbackup_demo_{0:yyyyMMdd}_1.zip", DateTime.Now);
            Assert.Equal(Path.Combine(root, "Backups", first), factory.PackagePath);

            // Once the _1 file exists, the next factory picks _2. An empty saveFile behaves like
            // null here.
            Directory.CreateDirectory(Path.Combine(root, "Backups"));
            File.WriteAllText(Path.Combine(root, "Backups", first), "");
            var next = new BaseActionFactory(NewSettings(""));
            Assert.Equal(string.Format("ffbackup_demo_{0:yyyyMMdd}_2.zip", DateTime.Now), next.PackageName);
        }

        [Fact]
        public void ToolConfigurationSurvivesSaveAndRead()
        {
            // The dependency text "base, extra" contains a space. It is expected back as the
            // trimmed names "base" and "extra".
            var saved = new ToolConfiguration("tools", new ProductDescription("demo", "Demo product", "base, extra",
                new ComponentDescription("db", new ModuleDescription("backup", "1.2", "dump.exe", "SWA"))));
            string path = Path.Combine(root, "tools.xml");
            saved.Save(path);

            IToolConfiguration read = ToolConfiguration.ReadConfiguration(path);

            Assert.Equal("tools", read.Description);
            Assert.Equal(new[] { "demo" }, read.ProductNames);
            IProductDescription product = read.GetProductDescription("demo");
            Assert.Equal("Demo product", product.Description);
            var dependencies = new List<string>();
            // Dependencies is an IEnumerator rather than an IEnumerable, so it is walked with
            // MoveNext instead of foreach.
            for (IEnumerator<string> e = product.Dependencies; e.MoveNext(); )
            {
                dependencies.Add(e.Current);
            }
            Assert.Equal(new[] { "base", "extra" }, dependencies);
            IEnumerator<IModuleDescription> modules = product.GetComponentDescription("db").Modules;
            Assert.True(modules.MoveNext());
            Assert.Equal("dump.exe", modules.Current.Cmd);
            Assert.Equal("1.2", modules.Current.Version);
        }

        [Fact]
        public void SimplifiedConfigurationSurvivesSaveAndRead()
        {
            // The target is saved as "Top" but looked up as "top" after reading, so names come
            // back lower-cased. The module command "echo Top" keeps its case.
            var saved = new SimplifiedConfiguration("simple", EchoTarget("Top", "mid,low"), EchoTarget("mid", "low"), EchoTarget("low", null));
            string path = Path.Combine(root, "simple.xml");
            saved.Save(path);

            SimplifiedConfiguration read = SimplifiedConfiguration.ReadConfiguration(path);

            Assert.Equal("simple", read.Description);
            Target top = read.Targets.Single(t => t.Name == "top");
            Assert.Equal(new[] { "mid", "low" }, top.Dependencies);
            Assert.Equal("echo Top", top.Modules[0].Cmd);
            var ec = new RecordingContext();
            var factory = new BaseActionFactory(NewSettings("s.zip")) { Plugins = new Dictionary<string, PluginDescriptor>() };
            // Targets read back from the file resolve their dependencies just as in-memory ones
            // do, running low, mid, then Top.
            read.GetActions(factory, "top", "backup").ForEach(a => a(ec));
            Assert.Equal(new[] { "echo low", "echo mid", "echo Top" }, ec.Commands.Where(c => c.StartsWith("echo")));
            Assert.Empty(factory.MissingReferences);
        }
    }
}

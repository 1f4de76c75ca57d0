using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Builds the actions of a backup or restore run from configured command strings. Paths and the
    /// package name are read from and written back into Settings, so both views stay in step.
    /// </summary>
    internal class BaseActionFactory : IActionFactory
    {
        FrameworkResources res = new FrameworkResources();
        private static readonly log4net.ILog logger = Logging.GetLogger(typeof(BaseActionFactory));

        protected Dictionary<string, Action<IExecutionContext>> pluginActions;

        /// <summary>
        /// The new ConfigSettings copies the dictionary, so values the factory sets later do not
        /// reach the caller's dictionary.
        /// </summary>
        public BaseActionFactory(Dictionary<string, string> settings)
        {
            pluginActions = new Dictionary<string, Action<IExecutionContext>>();
            InitFactorySettings(new ConfigSettings(settings));
        }

        /// <summary>
        /// Uses the given instance as is, so rootDir, tempDir and saveFile written here also appear
        /// in the caller's settings.
        /// </summary>
        public BaseActionFactory(ConfigSettings settings)
        {
            pluginActions = new Dictionary<string, Action<IExecutionContext>>();

            InitFactorySettings(settings);
        }
        private void InitFactorySettings(ConfigSettings settings)
        {
            logger.DebugFormat("Instantiated BaseActionFactory()");
            Settings = settings;
            // Formatted twice. The first pass fills in product and counter and turns
            // {{0:yyyyMMdd}} into {0:yyyyMMdd}. The second fills in the current time. Product
            // "Pos" and counter 2 give "ffbackup_Pos_{0:yyyyMMdd}_2.zip", and the eight-digit date
            // then replaces the placeholder.
            PackageNameFormat = "ffbackup_{0}_{{0:yyyyMMdd}}_{1}.zip";
            MissingReferences = new List<string>();

            // Order matters: RootDirectory must be set before AssemblyArea is derived from it.
            // Keys already present are kept, even when empty.
            if (!settings.ContainsKey("rootDir"))
            {
                RootDirectory = FileUtility.GetExecutingDirectory();
            }
            if (!settings.ContainsKey("tempDir"))
            {
                AssemblyArea = Path.Combine(RootDirectory, "assembly");
            }
            // Needs installDir through PackageDir. Without it Path.Combine gets null and the
            // constructor throws.
            if (!settings.ContainsKey("saveFile"))
            {
                PackageName = GetPackageName();
            }
        }
        /// <summary>
        /// Instantiates each plugin once and caches its action by name. A name that is neither in
        /// Plugins nor cached throws KeyNotFoundException at the final lookup. Plugins must be
        /// assigned before the first call.
        /// </summary>
        internal Action<IExecutionContext> GetActionForPlugin(string name)
        {
            if (Plugins.ContainsKey(name) && !pluginActions.ContainsKey(name))
            {
                var pi = Plugins[name];
                var plugin = pi.GetInstance();
                var action = plugin.GetAction(name);
                pluginActions[name] = action;
            }
            return pluginActions[name];
        }

        #region Paths

        public ConfigSettings Settings { get; private set; }
        /// <summary>
        /// Incremented once per action created, not per action executed.
        /// </summary>
        public int CreationCount { get; set; }
        private string DefaultParamStyle { get; set; }

        public List<string> MissingReferences { get; private set; }
        public virtual Dictionary<string, PluginDescriptor> Plugins { get; set; }
        /// <summary>
        /// Maintains consistency between targetProductName and Settings.Product
        /// </summary>
        public string TargetProductName
        {
            get
            {
                return Settings.Product;
            }
            set
            {
                Settings.Product = value;
            }
        }

        /// <summary>
        /// Format to use in generating the package name
        /// </summary>
        public string PackageNameFormat { get; set; }


        /// <summary>
        /// All the action engine actions will be relative to a temporary 
        /// assembly area (since some archives unpack to very nested directories).
        /// Moving the assembly into place will be considered an install action.
        /// </summary>
        protected string AssemblyArea
        {
            get
            {
                return Settings.TempDir;
            }
            private set
            {
                Settings.TempDir = value;
            }
        }

        /// <summary>
        /// This script should be run in the directory where everything is!
        /// </summary>
        public string RootDirectory
        {
            get
            {
                return Settings.RootDir;
            }
            private set
            {
                Settings.RootDir = value;
            }
        }

        /// <summary>
        /// Logs and rethrows. InstallDir is null when installDir is unset, which makes Path.Combine
        /// throw.
        /// </summary>
        public string PackageDir
        {
            get
            {
                try
                {
                    return Path.Combine(InstallDir, "Backups");
                }
                catch (Exception e)
                {
                    logger.FatalFormat("Error forming PackageDir: {0}", e.Message);
                    logger.DebugFormat("Stacktrace: {0}", e.StackTrace);
                    logger.DebugFormat("InstallDir: {0}", InstallDir);
                    throw;
                }
            }
        }

        public string PackagePath
        {
            get
            {
                try
                {
                    return Path.Combine(PackageDir, PackageName);
                }
                catch (Exception e)
                {
                    logger.FatalFormat("Error forming PackagePath: {0}", e.Message);
                    logger.DebugFormat("Stacktrace: {0}", e.StackTrace);
                    // PackageName can itself throw while generating a name. Wrapping the
                    // diagnostics keeps the original exception as the one rethrown.
                    try
                    {
                        logger.DebugFormat("PackageName: {0}", PackageName);
                        logger.DebugFormat("PackageDir: {0}", InstallDir);
                    }
                    catch (Exception)
                    { }
                    throw;
                }
            }
        }

        public string InstallDir
        {
            get { return Settings.InstallDir; }
        }

        /// <summary>
        /// To be overriden by derived classes
        /// </summary>
        /// <param name="testPath"></param>
        /// <returns></returns>
        protected virtual bool ProposedPathOk(string testPath)
        {
            // Default rule: a name is usable only while no file exists at that path.
            return !File.Exists(testPath);
        }

        #endregion

        #region Name determination

        /// <summary>
        /// Tries counters 1 to 99 and returns the first name ProposedPathOk accepts. If all are
        /// refused it throws, reporting the last name tried (counter 99). The clock is read on
        /// every attempt.
        /// </summary>
        protected virtual string GetPackageName()
        {
            string packageName = string.Empty;
            for (int count = 1; count < 100; count++)
            {
                string fmt = string.Format(PackageNameFormat, TargetProductName, count);
                packageName = string.Format(fmt, DateTime.Now);
                string testPath = Path.Combine(PackageDir, packageName);
                if (ProposedPathOk(testPath))
                {
                    return packageName;
                }
            }
            throw new ApplicationException(string.Format(res.ErrorMsg_NoSafePackageName, packageName));
        }

        public string PackageName
        {
            get
            {
                // An absent or empty saveFile is generated once and stored. Later reads return the
                // same name even after a file appears at that path.
                if (!Settings.ContainsKey("saveFile") || string.IsNullOrEmpty(Settings["saveFile"]))
                {
                    Settings["saveFile"] = GetPackageName();
                }
                return Settings["saveFile"];
            }
            protected set
            {
                Settings["saveFile"] = value;
            }
        }
        #endregion

        #region Action creators
        /// Create the preamble
        /// Records the package name and install directory in the inventory
        public virtual Action<IExecutionContext> CreatePreambleAction()
        {
            CreationCount += 1;
            return (ec) =>
            {
                // PackageName and InstallDir are read when the action runs, not when it is
                // created.
                ec.MakeInventoryEntry("PackageName", "{0}", PackageName);
                ec.MakeInventoryEntry("InstallDir", "{0}", InstallDir);
            };
        }

        /// <summary>
        /// Generates a guard action - that is to say an action that skips the guarded actions if a guard condition is not met
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="guardedActions"></param>
        /// <param name="guardAttr"></param>
        /// <param name="guardValue"></param>
        /// <returns></returns>
        public virtual Action<IExecutionContext> CreateGuardAction(string moduleName, List<Action<IExecutionContext>> guardedActions, string guardAttr, string guardValue)
        {
            // An ExecutionException from DoVerifyInventory means a mismatch: it is recorded and
            // all guarded actions are skipped. Any other exception propagates. On a match the
            // guarded actions run in list order, and one that throws stops the rest.
            return new Action<IExecutionContext>((ec) =>
            {
                try
                {
                    ec.DoVerifyInventory(guardAttr, guardValue);
                }
                catch (ExecutionException)
                {
                    ec.MakeInventoryEntry("Verification", string.Format("{0}.{1} does not match {2}", moduleName, guardAttr, guardValue));
                    return;
                }
                ec.MakeInventoryEntry("Verification", string.Format("{0}.{1} matches {2}", moduleName, guardAttr, guardValue));
                foreach(var guardedAction in guardedActions)
                {
                    guardedAction(ec);
                }
            });
        }

        /// <summary>
        /// Create the action(s) for a given module
        /// </summary>
        /// <param name="moduleName">module name</param>
        /// <param name="cmd">command Format: semicolon interspersed executable, module, arguments</param>
        /// <returns></returns>

        public virtual List<Action<IExecutionContext>> CreateActions(string moduleName, string cmd, bool isInternal)
        {
            // Written before interpolation so ${module} and ${dataDir} in cmd resolve to this
            // module. The values stay in Settings until the next call overwrites them. ${dataDir}
            // equals moduleDataAssemblyArea because AssemblyArea is Settings.TempDir.
            Settings["module"] = moduleName;
            Settings["dataDir"] = Path.Combine(Settings.TempDir, moduleName);
            cmd = InterpolateStrings(cmd, Settings);
            var actions = new List<Action<IExecutionContext>>();

            var moduleDataAssemblyArea = Path.Combine(AssemblyArea, moduleName);
            // Create a directory where data will be copied/zipped from
            // Skip this for the $Python module (whose function is to run a script)
            if (!moduleName.StartsWith("$"))
            {
                CreationCount += 1;
                actions.Add((ec) =>
                {
                    ec.MakeInventoryEntry("Module", "{0}", moduleName);
                    ec.DoCommand("mkdir", moduleDataAssemblyArea);
                    ec.DoCommand("cd", moduleDataAssemblyArea);
                });
            }
            // Create an action for each semicolon-separated command (well, each command set to run for this operation)
            var commands = cmd.Split(new char[] { ';' });
            foreach (var singleCmd in commands)
            {
                // Split keeps empty segments, such as one after a trailing ";". These produce no
                // action.
                if (string.IsNullOrEmpty(singleCmd)) continue;
                var trimmedCmd = singleCmd.Trim();
                // A segment whose trimmed text names a plugin becomes a plugin action; any other
                // is parsed as a command line.
                if (Plugins.ContainsKey(trimmedCmd))
                {
                    var plugin = GetActionForPlugin(trimmedCmd);
                    actions.Add(CreatePluginActionInternal(moduleName, moduleDataAssemblyArea, plugin));
                }
                else
                {
                    actions.Add(CreateActionInternal(moduleName, trimmedCmd, isInternal));
                }
            }
            return actions;
        }
        /// <summary>
        /// Common signature to create a plugin action
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="dataDir"></param>
        /// <param name="plugin"></param>
        /// <returns></returns>
        protected virtual Action<IExecutionContext> CreatePluginActionInternal(string moduleName, string dataDir, Action<IExecutionContext> plugin)
        {
            return (ec) =>
            {
                ec.MakeInventoryEntry("INFO", string.Format("Invoking plugin for {0}", moduleName));
                // Set at run time because Settings holds whichever module was built last. This way
                // the plugin sees this module's values.
                ec.Settings["dataDir"] = dataDir;
                ec.Settings["module"] = moduleName;
                plugin(ec);
            };
        }
        /// <summary>
        /// Creates an action from a command string. This should be overridden by derived classes
        /// </summary>
        /// <param name="moduleName">in FastBackup this corresponds to a directory in the data directory</param>
        /// <param name="cmd">a command which typically includes the module name as an argment</param>
        /// <returns></returns>
        protected virtual Action<IExecutionContext> CreateActionInternal(string moduleName, string cmd, bool isInternal)
        {
            // copy a b gives head "copy" and rest "a b". A quoted head, as in "my tool" -x, gives
            // head "my tool" and an untrimmed rest " -x". Singleline lets the rest span newlines.
            // Without a space, or when the quoted form does not match, the whole cmd runs as one
            // command.
            bool resolvedHead = false;
            // Break the command string into head and tail.
            // Double-quotage is unwrapped separately from the space-tokenized processing, so newlines in command text are handled
            string cmdHead = string.Empty, rest = string.Empty;

            if (cmd.IndexOf(' ') >= 0)
            {
                if (cmd.StartsWith("\""))
                {
                    var regex = new Regex(@"^""([^""]+)""(.+)$", RegexOptions.Singleline );
                    Match m = regex.Match(cmd);
                    if (m.Success)
                    {
                        logger.DebugFormat("String quoted cmd = {0}", m.Groups[1].Value);
                        resolvedHead = true;
                        cmdHead = m.Groups[1].Value;
                        rest = m.Groups[2].Value;
                    }
                }
                else
                {
                    Regex regex = new Regex(@"^([^ ]+) (.+)", RegexOptions.Singleline );
                    Match match = regex.Match(cmd);
                    if (match.Success)
                    {
                        logger.DebugFormat("cmd = {0}", match.Groups[1].Value);
                        resolvedHead = true;
                        cmdHead = match.Groups[1].Value;
                        rest = match.Groups[2].Value.Trim();
                    }
                }
            }
            else
            {
                cmdHead = cmd;
            }
            CreationCount += 1;
            // Fixed when the action is created, from the AssemblyArea in effect then.
            var moduleDataAssemblyArea = Path.Combine(AssemblyArea, moduleName);
            // Several passes are taken at this to deal with settings & the way they're passed:
            // if rest is empty for instance, then the command needs to be executed once per BackupRestore operation
            Action<IExecutionContext> action;
            if (resolvedHead)
            {
                if (isInternal)
                {
                    action = (ec) =>
                    {
                        // NOTE: ec might not be an FBExecutionContext here! addDirectoryInventory and others depend on the EC doing the rest of the inteprolation.
                        ec.DoCommand(cmdHead, rest);
                    };
                }
                else
                {
                    action = (ec) =>
                    {
                        ec.DoCommand(cmdHead, rest);
                    };
                }
            }
            else
            {
                if (isInternal)
                {
                    action = (ec) =>
                    {
                        ec.MakeInventoryEntry("INFO", "internal command {0}", cmd);
                        ec.DoCommand(cmd);
                    };
                }
                else
                {
                    action = (ec) =>
                    {
                        if (rest.Length > 0)
                              logger.ErrorFormat("Expecting rest to be empty, instead it holds {0}", rest);
                        // External commands get product, module, operation and dataDir as flags.
                        // dataDir is quoted so a path with spaces stays one argument. ec.Operation
                        // is read at run time.
                        ec.DoCommand(cmd,
                              string.Format("--product={0}", TargetProductName),
                              string.Format("--module={0}", moduleName),
                              string.Format("--operation={0}", ec.Operation),
                              string.Format("--dataDir=\"{0}\"", moduleDataAssemblyArea));
                    };
                }
            }
            return action;
        }
        #endregion
        /// <summary>
        /// Replaces ${key} placeholders with setting values
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public string InterpolateStrings(string cmd, IDictionary<string, string> settings)
        {
            if (settings == null)
                  return cmd;
            string interp = cmd.Trim();
            foreach (var key in settings.Keys)
            {
                // Key "module" gives "${module}".
                var interp_key = string.Format("${{{0}}}", key);
                var interp_val = settings[key];
                interp = interp.Replace(interp_key, interp_val);
            }
            return interp;
        }

        /// <summary>
        /// Records the reference at creation time. The returned action marks the run
        /// CompletedWithWarnings.
        /// </summary>
        public Action<IExecutionContext> NoteMissingReference(string target)
        {
            MissingReferences.Add(target);
            logger.InfoFormat("Configuration references {0} but doesn't define it", target);
            return (ec) =>
               {
                   ec.MakeInventoryEntry("WARNING", "Configuration references {0} but doesn't define it", target);
                   ec.Failed = CompletionStatus.CompletedWithWarnings;
               };
        }

        /// <summary>
        /// Unlike NoteMissingReference, the returned action only adds a warning entry and leaves
        /// ec.Failed unchanged.
        /// </summary>
        public Action<IExecutionContext> NoteMissingPurpose(string target, string purpose)
        {
            MissingReferences.Add(string.Format("{0}.{1}", target, purpose));
            logger.InfoFormat("Configuration references {0} in {1} but doesn't define it", purpose, target);
            return (ec) =>
            {
                ec.MakeInventoryEntry("WARNING", "Configuration references {0} in {1} but doesn't define it", purpose, target);
            };
        }

        public Action<IExecutionContext> NoteCircularDependency(string target, string dependent)
        {
            MissingReferences.Add(string.Format("{0} <=> {1}", target, dependent));
            // The resource string is used as a format string taking target, then dependent.
            var warning = res.ErrorMsg_CircularDependency;
            logger.ErrorFormat(warning, target, dependent);
            return (ec) =>
            {
                ec.MakeInventoryEntry("WARNING", warning, target, dependent);
                ec.Failed = CompletionStatus.CompletedWithWarnings;
            };
        }
        public Action<IExecutionContext> NoteCompletion(string note)
        {
            CreationCount += 1;
            return (ec) =>
                {
                    ec.Completed(note);
                };
        }
    }
}

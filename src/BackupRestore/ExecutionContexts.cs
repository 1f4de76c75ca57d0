/*
 * Runs script commands by name through a table that maps each name to a handler and the number of
 * arguments it takes. DoCommand looks up the name, splits the arguments to fit and calls the
 * handler; names not in the table go to DoOtherCommand. The base file operations only reset the
 * last-result fields and log the activity, and they are virtual so derived contexts can do the
 * real work. Inventory entries are written as "label: value" lines to the "Inventory" logger.
 * DoVerifyInventory reads Inventory.log back from the temp directory, caches the parsed pairs and
 * checks the expected values against them as regular expressions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Text.RegularExpressions;
using log4net;

namespace Obrefen.CalveLor.BackupRestore
{
    class FuncDescriptor
    {
        public int ArgCount { get; set; }
        public Action<string, string> Action { get; set; }
        public string Explanation { get; set; }
    }
    /// <summary>
    /// Thrown when inventory verification fails; the factory's guard action catches it so that it
    /// skips the guarded actions instead of aborting the run.
    /// </summary>
    class ExecutionException : Exception
    {
        public ExecutionException()
            : base()
        {
        }
        public ExecutionException(string msg)
            : base(msg)
        {
        }
    }

    /// <summary>
    /// BaseExecutionContext
    /// 
    /// This is the primary point of the Strategy Pattern which we use to execute the specific copy, zip, unzip,
    /// and other commands implied by the BackupRestoreTool.config file and the argument sent to the tool; it captures the outcome of those commands,
    /// and logs them it with log4net.
    /// 
    /// The intent is to have different BaseExecutionContexts that implement what's different between XDeploy, FFbackup, and GetDoubleDiskInventory
    /// </summary>
    class BaseExecutionContext : IExecutionContext
    {
        private static FuncDescriptor GetFD(int argCount, Action<string, string> action)
        {
            return new FuncDescriptor() { ArgCount = argCount, Action = action };
        }
        private readonly ILog log = Logging.GetLogger(typeof(BaseExecutionContext));
        private FrameworkResources res = new FrameworkResources();
        private ILog inventoryLog = Logging.GetLogger("Inventory");
        private Dictionary<string, FuncDescriptor> commands;
        public ConfigSettings Settings { get; set; }

        /// <summary>
        /// Builds the command table; each one-argument handler ignores the second parameter it is
        /// passed. "fail" records the message in lastStdErr and throws ApplicationException, which
        /// stops the current action, while "warn" raises the status only to CompletedWithWarnings.
        /// </summary>
        private BaseExecutionContext()
        {
            log.Debug("Instantiated BaseExecutionContext");
            this.InventorySettings = null;
            commands = new Dictionary<string, FuncDescriptor>()
            {
                  {"copy", GetFD(2, DoCopy)},
                  {"zip", GetFD(2, DoZip)},
                  {"unzip", GetFD(2, DoUnZip)},
                  {"cd", GetFD(1, (d, ignore) => { DoCD(d); })},
                  {"mkdir", GetFD(1, (d, ignore) => { DoMkDir(d); })},
                  {"rm", GetFD(1, (d, ignore) => { DoDelete(d); })},
                  {"echo", GetFD(1, (m, ignore) => { DoEcho(m); })},
                  {"verifyInventory", GetFD(2, DoVerifyInventory)},
                  {"version", GetFD(1, (v, ignore) => { MakeInventoryEntry("Version", v); })},
                  {"fail", GetFD(1, (m, ignore) => { MakeActivityLogEntry("Script error: {0}", m) ; lastStdErr = m; throw new ApplicationException(m); })},
                  {"warn", GetFD(1, (m, ignore) => { log.Warn(MakeActivityLogEntry("Script warning: {0}", m)) ; lastStdErr = m; Failed = CompletionStatus.CompletedWithWarnings; })}
            };
        }
        public BaseExecutionContext(ConfigSettings settings)
            : this()
        {
            log.DebugFormat("Instantiated BaseExecutionContext({0})", settings["product"]);
            // Settings must be assigned before NoteImportantSettings runs, because that method
            // reads the product, machine name and "commandLine" settings.
            Settings = settings;
            NoteImportantSettings();
        }



        protected virtual void NoteImportantSettings()
        {
            MakeInventoryEntry("Product", "{0}", Settings.Product);
            MakeInventoryEntry("MachineName", "{0}", Settings.MachineName);
            MakeInventoryEntry("Command Line", "{0}", Settings["commandLine"]);
            NoteTime();
        }

        protected virtual void NoteTime()
        {
            MakeInventoryEntry("Date", "{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public int LastResult { get { return lastResult; } }
        public string LastStdOut { get { return lastStdOut; } }
        public string LastStdErr { get { return lastStdErr; } }

        /// <summary>
        /// The base handlers reset these fields at the start of each call, so they describe only
        /// the most recent command.
        /// </summary>
        protected int lastResult;
        protected string lastStdOut;
        protected string lastStdErr;
        public virtual void DoCommand(string cmd, params string[] args)
        {
            Logging.EnterMethod(log, "DoCommand", cmd, Logging.Join(", ", args));

            if (commands.ContainsKey(cmd))
            {
                var funcDesc = commands[cmd];
                // Any command that declares arguments but is called with none marks the run as
                // failed with errors and is not executed; nothing is thrown.
                if (funcDesc.ArgCount > 0 && args.Length < 1)
                {
                    log.Fatal(MakeActivityLogEntry("Invalid call to {0} - no arguments supplied", cmd));
                    Failed = CompletionStatus.CompletedWithErrors;
                }
                else if (funcDesc.ArgCount == 0)
                {
                    funcDesc.Action(null, null);
                }
                else if (funcDesc.ArgCount == 1)
                {
                    // One-argument commands get only args[0], and any further arguments are
                    // dropped.
                    funcDesc.Action(args[0], null);
                }
                else
                {
                    // Both arguments of a two-argument command must arrive together in args[0],
                    // separated by whitespace, each optionally wrapped in double quotes; the
                    // backreference forces a closing quote to match an opening one. For example,
                    // "\"C:\a b\" dest" gives Groups[1] = "C:\a b" and Groups[2] = "dest". Unnamed
                    // groups are numbered before named ones, so 1 and 2 are the two values. An
                    // argument that itself contains a double quote can never match.
                    Match m = Regex.Match(args[0], @"^(?<f>""?)([^""]+)\k<f>\s+(?<s>""?)([^""]+)\k<s>$");
                    if (m.Success)
                    {
                        funcDesc.Action(m.Groups[1].Value, m.Groups[2].Value);
                    }
                    else
                    {
                        // A malformed pair is logged and raises the status to errors, but
                        // execution continues.
                        log.FatalFormat("ERROR: Expected two arguments to be passed to {0} but got <{1}>", cmd, args[0]);
                        Failed = CompletionStatus.CompletedWithErrors;
                    }
                }
            }
            else
            {
                DoOtherCommand(cmd, args);
            }
            Logging.ExitMethod(log, "DoCommand");
        }

        public virtual void MakeInventoryEntry(string label, string entryFormat, params object[] args)
        {
            MakeInventoryEntry(label, string.Format(entryFormat, args));
        }

        public virtual void MakeInventoryEntry(string label, string entry)
        {
            // The label is left-aligned in 15 characters, so "Product" with value "X" becomes
            // "Product        : X". GetInventorySettings splits such lines at the first colon, so
            // a label containing a colon would be read back wrongly.
            var formatMessage = string.Format("{0,-15}: {1}", label, entry);
            log.DebugFormat("INVENTORY ENTRY: {0}", formatMessage);
            inventoryLog.Info(formatMessage);
        }

        /// <summary>
        /// Activity log is cmd-line command logging
        /// </summary>
        /// <param name="fmt"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        protected virtual string MakeActivityLogEntry(string fmt, params object[] args)
        {
            // Once errors are recorded, later activity lines carry a "SKIPPED: " prefix; otherwise
            // nine spaces keep the messages aligned.
            string prefix = (Failed == CompletionStatus.CompletedWithErrors) ? "SKIPPED: " : "         ";
            string message = string.Format(fmt, args);
            return prefix + message;
        }

        /// <summary>
        /// The config file "mkdir target" command covers this; only the method entry is logged here.
        /// </summary>
        /// <param name="name"></param>
        protected virtual void MakeSubfolder(string name)
        {
            Logging.EnterMethod(log, "MakeSubfolder", name);
        }

        /// <summary>
        /// Returns the operation being performed
        /// </summary>
        public string Operation
        {
            get { return _op; }

            set
            {
                _op = value;
                // Every assignment writes a new Operation inventory entry, even when the value is
                // unchanged.
                MakeInventoryEntry("Operation", "{0}", _op);
            }
        }
        private string _op;

        public string CurrentDirectory
        {
            get { return _cd; }
            set
            {
                _cd = value;
                log.DebugFormat("cd {0}", _cd);
            }
        }
        private string _cd;

        public CompletionStatus Failed
        {
            get { return _status; }

            set
            {
                // The status can only be raised: a value equal to or lower than the current one in
                // the enum's ordering is ignored, so this setter can never clear an error.
                if (value > _status)
                {
                    _status = value;
                }
            }
        }
        private CompletionStatus _status;

        public virtual void DoZip(string zipFileName, string sourceDir)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            log.DebugFormat(MakeActivityLogEntry("zip {0} {1}", zipFileName, sourceDir));
        }
        public virtual void DoUnZip(string zipFileName, string destDir)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            log.DebugFormat(MakeActivityLogEntry("unzip {0} {1}", zipFileName, destDir));
        }
        public virtual void DoCD(string dirName)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            // dirName must be non-empty. A leading quote is taken to mean a trailing one too, and
            // both ends are cut off, so "\"C:\x\"" becomes C:\x.
            if(dirName[0] == '"')
            {
                dirName = dirName.Substring(1, dirName.Length-2);
            }
            CurrentDirectory = dirName;
        }
        public virtual void DoCopy(string sourceFilePath, string destDir)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            log.DebugFormat(MakeActivityLogEntry("copy {0} {1}", sourceFilePath, destDir));
        }
        protected virtual void DoMkDir(string dirName)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            log.DebugFormat(MakeActivityLogEntry("mkdir {0}", dirName));
        }
        public virtual void DoDelete(string dirName)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            log.DebugFormat(MakeActivityLogEntry("rm {0}", dirName));
        }
        public virtual void DoEcho(string message)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            // At debug level the full message is logged. Otherwise it is logged as a warning, cut
            // to 70 characters with "..." appended; a 100-character message shows its first 70
            // characters.
            if(log.IsDebugEnabled)
            {
                log.DebugFormat("{0}", message);
                return;
            }
            // Note: If we're not deubgging, let's not let a trivial monologue like that demotivate the user.
            var partial = message.Substring(0, Math.Min(70, message.Length));
            if (partial.Length < message.Length)
            {
                log.WarnFormat("{0}...", partial);
            }
            else
            {
                log.WarnFormat("{0}", message);
            }
        }

        protected virtual void DoOtherCommand(string cmd, params string[] args)
        {
            lastResult = 0;
            lastStdOut = lastStdErr = null;
            log.DebugFormat(MakeActivityLogEntry("{0} {1}", cmd, string.Join(" ", args)));
        }
        public virtual void Completed(string note)
        {
            if (!string.IsNullOrEmpty(note))
            {
                MakeInventoryEntry("INFO", "{0}", note);
            }
            // The status is written using its enum member name.
            MakeInventoryEntry("STATUS", Failed.ToString());
        }

        protected Dictionary<string, string> InventorySettings { get; set; }

        /// <summary>
        /// Parses an inventory file into key/value pairs. Only lines that contain a colon and are
        /// at most 1000 characters long count. The key is the trimmed text before the first colon,
        /// and keys beginning with INFO or ECHO are skipped. A repeated key keeps its last value. A
        /// missing file marks errors and throws ExecutionException.
        /// </summary>
        private Dictionary<string, string> GetInventorySettings(string inventoryFileName)
        {
            Logging.EnterMethod(log, "GetInventorySettings", inventoryFileName);

            if (!File.Exists(inventoryFileName))
            {
                log.FatalFormat(res.ErrorMsg_InventoryFileMissing, inventoryFileName);
                Failed = CompletionStatus.CompletedWithErrors;
                throw new ExecutionException(string.Format(res.ErrorMsg_InventoryFileMissing, inventoryFileName));
            }
            var invSettings = new Dictionary<string, string>();
            using (StreamReader inventory = new StreamReader(inventoryFileName))
            {
                while (!inventory.EndOfStream)
                {
                    var line = inventory.ReadLine();
                    if (line.Contains(":") && line.Length <= 1000)
                    {
                        int colonIndex = line.IndexOf(":");
                        var key = line.Substring(0, colonIndex).Trim();
                        if( key.StartsWith("INFO") || key.StartsWith("ECHO") )
                        {
                            continue;
                        }
                        // The value is everything after the first colon, so a line such as "Date :
                        // 2020-01-01 10:11:12" keeps the colons of its time.
                        var val = line.Substring(colonIndex + 1).Trim();
                        // Note: val.IndexOf(':') // time=h:m:s or date=13:11 does NOT indicate mal-formed system inventory
                        invSettings[key] = val;
                    }
                }
            }
            Logging.DebugFormatDictionary(log, res.FinalSettingsFormat, invSettings);
            Logging.ExitMethod(log, "GetInventorySettings");
            return invSettings;
        }

        /// <summary>
        /// Verify current system state with snapshot entry in inventory file
        /// </summary>
        /// <param name="field"></param>
        /// <param name="expectedValue"></param>
        public virtual void DoVerifyInventory(string field, string expectedValue)
        {
            var baseDir = Settings["tempDir"];
            log.InfoFormat("DoVerifyInventory({0}, {1}) in {2}", field, expectedValue, baseDir);
            // The file is read only on the first call and cached; later calls do not see changes
            // made to Inventory.log afterwards.
            if (InventorySettings == null)
            {
                var inventoryFileName = Path.Combine(baseDir, "Inventory.log");
                InventorySettings = GetInventorySettings(inventoryFileName);
            }

            if (InventorySettings.ContainsKey(field))
            {
                string actualValue = InventorySettings[field];
                // expectedValue is treated as a case-insensitive regular expression that may match
                // anywhere in the actual value, so "1\.2" matches "v1.2.3".
                // IgnorePatternWhitespace drops unescaped spaces from the pattern, so "Foo Bar"
                // only matches "FooBar".
                if (!Regex.IsMatch(actualValue, expectedValue, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace))
                {
                    var msg = string.Format(res.ErrorMsg_InventoryItemMismatch, field, expectedValue, actualValue);
                    log.FatalFormat(msg);
                    Failed = CompletionStatus.CompletedWithErrors;
                    throw new ExecutionException(msg);
                }
            }
            else
            {
                // A field absent from the inventory fails the same way a mismatched value does.
                var msg = string.Format(res.ErrorMsg_InventoryItemMissing, field, expectedValue);
                log.FatalFormat(msg);
                Failed = CompletionStatus.CompletedWithErrors;
                throw new ExecutionException(msg);
            }
        }
    }
}

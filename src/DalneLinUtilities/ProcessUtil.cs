namespace Obrefen.CalveLor.BackupRestoreUtil
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.ComponentModel;
    using System.Windows.Forms;
    using log4net;
    using System.IO;
    using Obrefen.CalveLor.BackupRestore;
    using System.Threading;


    /// <summary>
    /// Helpers for checking running processes and for starting backup or restore work.
    /// </summary>
    public class ProcessUtil
    {
        static ILog log = Logging.GetLogger(typeof(ProcessUtil));

        /// <summary>
        /// SetErrorMode returns the previous mode, which is kept so it can be restored after the
        /// process starts.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetErrorMode", SetLastError = true)]
        private static extern int SetErrorMode(int wMode);

        /// <summary>
        /// Always returns false, so the abort test in the wait loop below never fires on its own.
        /// </summary>
        public static bool AbortCheck()
        {
           return false;
        }

        /// <summary>
        /// Returns true when the user gives up, meaning the caller should not proceed. Returns
        /// false when nothing in checkList is running or the user ignores the warning. Retry scans
        /// the process list again.
        /// </summary>
        public static bool InterferingProcessesRunning(string[] checkList)
        {
            List<string> lingering = ProcessesStillRunning(checkList);
            while (lingering.Count > 0)
            {
                string msg;
                using (StringWriter sw = new StringWriter())
                {
                    sw.WriteLine(DalneLin.WARN_ShutdownRequest);
                    foreach (string p in lingering)
                    {
                        sw.WriteLine("    {0}", p);
                    }
                    msg = sw.ToString();
                }
                DialogResult result = MessageBox.Show(msg, "Active Processes", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                switch (result)
                {
                    case DialogResult.Cancel:
                    case DialogResult.Abort:
                        log.Fatal("User cancelled request due to outstanding processes");
                        foreach (string m in lingering)
                        {
                            log.FatalFormat("    {0}", m);
                        }
                        return true;

                    case DialogResult.Retry:
                        lingering = ProcessesStillRunning(checkList);
                        break;

                    // The box shows only Retry and Cancel, so only those two results are expected;
                    // the other branches cover anything else.
                    case DialogResult.Ignore:
                        log.Fatal("User requested we ignore active processes:");
                        foreach (string n in lingering)
                        {
                            log.FatalFormat("    {0}", n);
                        }
                        lingering = new List<string>();
                        return false;

                    default:
                        log.FatalFormat("Unknown user response {0}", result.ToString());
                        log.Fatal("Outstanding processes:");
                        foreach (string o in lingering)
                        {
                            log.FatalFormat("    {0}", o);
                        }
                        return true;
                }
            }
            return false;
        }

        public static List<string> ProcessesStillRunning(string[] checkList)
        {
            // Names are compared case-insensitively and duplicates collapse into the set. The
            // result keeps each running process's own casing.
            HashSet<string> namesToSearchFor = new HashSet<string>();
            foreach (string proc in checkList)
            {
                namesToSearchFor.Add(proc.ToLower());
            }

            HashSet<string> matching = new HashSet<string>();
            foreach (Process p in Process.GetProcesses())
            {
                // ProcessName carries no ".exe", so checkList entries must be bare names to match.
                if (namesToSearchFor.Contains(p.ProcessName.ToLower()))
                {
                    matching.Add(p.ProcessName);
                }
            }
            return new List<string>(matching);
        }

        /// <summary>
        /// Given a CalveLor Product, Operation and Files, run a corresponding backup or restore to make it happen.
        /// </summary>
        /// <param name="product">Identity of the CalveLor Product</param>
        /// <param name="operation">Backup or Restore</param>
        /// <param name="saveFile">Save file</param>
        /// <param name="installDir">Where the product is installed</param>
        /// <param name="label">Label shown on the progress dialog</param>
        /// <returns>Result reported by the last processed step</returns>
        public static int LaunchCommand(string product, string operation, string saveFile, string installDir, string label)
        {
            /**
             * Use a BackgroundWorker to do the command execution work so that we can update a FormProgressBar in the foreground.
             */
            int result = 0;

            BackupRestoreProgress progressBar = new BackupRestoreProgress(label);
            progressBar.Increment = 0;

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            // DoWork runs on a pool thread, and the inner LaunchCommand blocks until the operation
            // ends. result is written here and read only after ShowDialog returns.
            worker.DoWork += (eventSender, workEvent) =>
            {
                log.Debug("Launching command on DoWorkEvent");
                LaunchCommand(product, operation, saveFile, installDir, (stepNo, totalSteps, lastResult) =>
                {
                    // The progress window is updated on its own thread, through ProgressChanged
                    worker.ReportProgress(stepNo, totalSteps);
                    // The step number is passed as the percentage and the total as UserState.
                    // result keeps the last step's result.
                    result = lastResult;
                });
                
                workEvent.Result = true; 
            };
            worker.ProgressChanged += (eventSender, progressEvent) =>
            {
                // Maximum is set before Value, because a ProgressBar throws when Value exceeds
                // Maximum.
                progressBar.Maximum = (int)progressEvent.UserState;
                progressBar.Value = progressEvent.ProgressPercentage;
            };
            worker.RunWorkerCompleted += (eventSender, workEvent) =>
            {
                log.Debug("Worker RunWorkerCompleted event");
                // Runs on the UI thread after DoWork returns, even when DoWork threw.
                progressBar.NoteCompletion(true);
            };

            worker.RunWorkerAsync();
            // ShowDialog pumps messages, so ProgressChanged and RunWorkerCompleted are delivered
            // while the caller waits here.
            progressBar.ShowDialog(); // Block the caller while the command runs.
            log.DebugFormat("LaunchCommand returning {0} after showing dialog", result);

            return result;
        }

        /// <summary>
        /// Launch a backup or restore operation related to a named CalveLor product. 
        /// </summary>
        /// <param name="product">Product name, eg Print Services, PMM Estimator, etc</param>
        /// <param name="operation">Backup or Restore, depending on desired effect</param>
        /// <param name="saveFile">File to use as either backup destination or restore source</param>
        /// <param name="installDir">Where the product is installed</param>
        /// <param name="action">call back function that gets passed each processed step</param>
        /// <returns>Error Code indicating operation success (0) or failure.</returns>
        public static int LaunchCommand(string product, string operation, string saveFile, string installDir, Action<int, int, int> action)
        {
            // Execute starts the work and reports progress through the monitor, whose callback
            // forwards to action.
            IBackupRestore backupRestore = BackupRestore.getInstance();

            var monitor = new MonitorWrapper(action, backupRestore, operation);
            backupRestore.Execute(product, operation, saveFile, installDir, monitor);

            try
            {
                // WaitForCompletion loops by itself; this outer loop rechecks once a second after
                // it returns.
                while (true)
                {
                    if (!backupRestore.IsExecuting())
                    {
                        break;
                    }
                    log.Debug("Looping while waiting for currentThread to execute");
                    monitor.WaitForCompletion();
                    Thread.Sleep(1000);
                }
                // Called again after the loop so Status and HasCompleted are set even when
                // execution ended before the first check.
                monitor.WaitForCompletion();
                log.Debug("currentThread seems to have completed (no longer executing)");
            }
            catch(Exception e)
            {
                log.FatalFormat("Exception in LaunchCommand: {0}\n{1}", e.Message, e.StackTrace);
            }
            finally
            {
                log.DebugFormat("Exit of LaunchCommand with {0}", monitor.Status);
            }
            // Exceptions are logged and not rethrown, so the caller sees only the last Status.
            return monitor.Status;
        }

        /// <summary>
        /// args must contain "product", "operation", "saveFile" and "installDir", or a
        /// KeyNotFoundException is thrown.
        /// </summary>
        public static int LaunchCommand(string cmd, Dictionary<string, string> args, Dictionary<string, string> options, Action<int, int, int> action)
        {
            string product = args["product"];
            string operation = args["operation"];
            string saveFile = args["saveFile"];
            string installDir = args["installDir"];

            IBackupRestore backupRestore = BackupRestore.getInstance();

            var monitor = new MonitorWrapper(action, backupRestore, operation);
            backupRestore.Execute(product, operation, saveFile, installDir, monitor);
            monitor.WaitForCompletion();
            return monitor.Status;
        }

        /// <summary>
        /// Use the provided cmd, args and options to to a cmd exec in the shell, and examine the outputs to determine 
        /// error condition or success status.
        /// 
        /// Loop until timeout (as given in manifest) or prcess EXITS.  If the process is present it is assumed BackupRestoreCmd is still doing something.
        /// However, we may deal with processes that don't really exit.  Therefore, the logger may ONLY point out that errors were reported, but ignored since we
        /// observe normal behavior.
        /// </summary>
        /// <param name="cmd">the program name or path to launch (expected BackupRestoreCmd.exe)</param>
        /// <param name="args">arguments to pass to BackupRestoreCmd.exe</param>
        /// <param name="options">backup/restore options presented in app.config.  Not many are supported.</param>
        public static int LaunchCommand(string cmd, Dictionary<string, string> args, Dictionary<string, string> options)
        {
            //
            // Let the return code be 0 (success) unless something breaks.
            //

            int returnCode = 0;
            cmd = cmd.Trim();
            Logging.EnterMethod(log, "LaunchCommand", cmd);

            //
            // Setup the process startup info.
            //

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = cmd;

            StringBuilder sb = new StringBuilder();
            // Only non-empty values are passed, as "--key=value " with a trailing space. A value
            // containing a space is quoted unless it already starts with a quote: C:\Program
            // Files\X becomes --installDir="C:\Program Files\X".
            foreach (string key in args.Keys)
            {
                string value = args[key];
                if (!String.IsNullOrEmpty(value))
                {
                    value = value.Trim();
                    if ((value.IndexOf(' ') >= 0) && (!value.StartsWith("\"")))
                    {
                        value = String.Format("\"{0}\"", value);
                    }
                    sb.Append(String.Format("--{0}={1} ", key.Trim(), value.Trim()));
                }
            }
            startInfo.Arguments = sb.ToString();
            startInfo.WindowStyle = ProcessWindowStyle.Normal;

            // options must hold "createNoWindow", or KeyNotFoundException is thrown before launch.
            // A null value gives false.
            startInfo.CreateNoWindow = System.Convert.ToBoolean(options["createNoWindow"]);
            startInfo.WorkingDirectory = args["installDir"];

            // Redirecting output requires UseShellExecute to be false.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.ErrorDialog = true;
            startInfo.UseShellExecute = false;
            log.DebugFormat("startInfo.FileName = {0}", startInfo.FileName);
            log.DebugFormat("startInfo.Arguments = {0}", startInfo.Arguments);
            log.DebugFormat("  given working directory = {0}", startInfo.WorkingDirectory);

            //
            // Should we prevent the launch?
            //

            try
            {
                // A missing key or unreadable value lands in the catch and counts as false. When
                // true, a placeholder saveFile is written and 0 is returned without starting
                // anything.
                if (System.Convert.ToBoolean(options["Surpress LaunchCommand"]))
                {
                    log.Warn("Surpressing LaunchCommand by configuration option.  Creating a saveFile for fun.");
                    using (StreamWriter writer = new StreamWriter(args["saveFile"]))
                    {
                        writer.WriteLine("No content.");
                    }
                    return 0;
                }
            } catch (Exception surpress)
            {
                log.ErrorFormat("Unable to check surpress LaunchCommand control.  Assuming false.  Error = {0}", surpress.Message);
            }

            //
            // BackupRestoreCmd may launch processes.  If a target process can't be found we need to report the issue and abort.
            // However, windows takes a slow pop-up to tell us -- this is wrapped in a disable/enable of windows error pop-ups 
            // which ensures the cmd hangs until the error popup is disabled.  Instead of giving that error, we'll fail and log
            // the error to the console.
            // 
            var oldSetting = SetErrorMode(SEM_NOGPFAULTERRORBOX | SEM_FAILCRITICALERRORS);
            // 3 is SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX, that is 1 | 2.
            log.Debug("SetErrorMode(3)");

            //
            // Launch the process using the startup info.
            //

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                try
                {
                    log.InfoFormat("External process started");
                    process.Start();
                    log.InfoFormat("  External process hand-off completed");
                }
                catch (Win32Exception winEx)
                {
                    log.DebugFormat("Unable to start or find command {0}\n----------\n{1}\n----------", winEx.Message, winEx.StackTrace);
                    log.FatalFormat(DalneLin.WARN_CmdNotFound, cmd, winEx.Message);
                    // Rethrowing after logging keeps the original stack for the caller.
                    throw;
                }
                finally
                {
                    // The old mode is restored whether or not Start succeeded. Only process
                    // creation runs under the changed mode, and the new process inherits the mode
                    // in effect when it was created.
                    SetErrorMode(oldSetting);
                }

                //
                // Read stdout and stderr while the process runs, so that it never waits on a full pipe.
                //

                var stdoutReader = process.StandardOutput.ReadToEndAsync();
                // Both streams are drained concurrently from just after start. This keeps the
                // child from blocking on one full pipe while the other is being read.
                var stderrReader = process.StandardError.ReadToEndAsync();

                //
                // Idea here: Launch BackupRestoreCmd and wait.  
                // With timeout waiting, check process to see if the process is still there, when it isn't, quit.
                // If it is there, kill it, throw an exception.
                //

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                // The 1440-minute default is used when "maxWaitTime" is missing or not an integer.
                // A null value converts to 0 without throwing.
                int waitMinutes = 24 * 60; // 24 hours in minutes
                try
                {
                    waitMinutes = System.Convert.ToInt32(options["maxWaitTime"]);
                    log.DebugFormat("maxWaitMinutes = {0}", waitMinutes);
                }
                catch (Exception waitX)
                {
                    log.ErrorFormat("Unable to use {0} for maxWaitMinutes because {1}", options.ContainsKey("maxWaitTime") ? options["maxWaitTime"] : null, waitX.Message);
                }

                // Each pass checks HasExited, sleeps 500 ms, tests the limit, then waits up to
                // 1000 ms for exit, about 1.5 s per pass. The limit is measured from launch.
                do
                {
                    if (process.HasExited)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(500);

                        if (AbortCheck() || (stopWatch.Elapsed.TotalMinutes > waitMinutes))
                        {
                            // Killed before throwing. The using block still disposes the process
                            // as the exception leaves.
                            process.Kill();
                            log.FatalFormat(DalneLin.WARN_CmdFailed, cmd);
                            throw new ApplicationException(String.Format(DalneLin.WARN_CmdFailed, cmd));
                        }
                    }
                } while (!process.WaitForExit(1000));

                log.DebugFormat("External process has exited");

                // A nonzero exit code is returned as is; zero leaves returnCode at 0.
                if (process.ExitCode == 0)
                {
                    log.DebugFormat("Completed {0} successfully", cmd);
                }
                else
                {
                    log.FatalFormat(DalneLin.WARN_CmdFailed, cmd);
                    returnCode = process.ExitCode;
                }

                //
                // Inspect the stdout, stderr to allow logging to record those values when DEBUG is enabled.

                using (StringWriter sw = new StringWriter())
                {
                    string output = "";

                    bool wroteAString = false;
                    try
                    {
                        // Result blocks until the stream ends and wraps read failures in
                        // AggregateException. Output only reaches the debug log and never changes
                        // returnCode.
                        output = stdoutReader.Result;
                        if (output.Length > 0)
                        {
                            sw.Write("stdout from process {0}:\n<<<\n{1}\n>>>", cmd, output);
                            wroteAString = true;
                        }
                        else
                        {
                            sw.Write("No output found on stdout");
                        }
                    }
                    catch (Exception outX)
                    {
                        sw.WriteLine("... Incomplete due to error while scanning ...\n>>>");
                        log.ErrorFormat("Exception while scanning stdout: {0}", outX.Message);
                    }
                    try
                    {
                        string stderr = stderrReader.Result;
                        if (stderr.Length > 0)
                        {
                            if (wroteAString)
                            {
                                sw.WriteLine();
                            }
                            sw.WriteLine("WARN: process stderr for {0}:\n<<<{1}\n>>>", cmd, stderr);
                        }
                    }

                    catch (Exception errX)
                    {
                        log.DebugFormat("Exception while scanning stderr: {0}", errX.Message);
                    }
                    string s = sw.ToString();
                    if (s.Length > 0)
                    {
                        log.Debug(s);
                    }
                }
                return returnCode;
            }
        }

        /// <summary>
        /// Flag values passed to SetErrorMode.
        /// </summary>
        private const int SEM_FAILCRITICALERRORS = 0x0001;
        private const int SEM_NOGPFAULTERRORBOX = 0x0002;
    }
}

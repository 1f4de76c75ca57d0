/*
 * Runs the backup and restore steps against the real file system and external programs, on top of
 * the base execution context. Each Do method first calls its base version, then skips its own work
 * if Failed already reads CompletedWithErrors. Otherwise it performs the operation through
 * FileUtility and records an inventory entry; on an exception it marks the run CompletedWithErrors
 * and rethrows. Other commands go through LaunchProcess. It resolves the program with FindOnPath,
 * starts it hidden and polls it until it exits, is aborted or runs past a day. It stores the exit
 * code and output in lastResult, lastStdOut and lastStdErr.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Specalization of the basic execution context.  Provides support for operations needed to drive
    /// BackupRestore.exe
    /// </summary>
    internal class ProcessExecutionContext : BaseExecutionContext
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetErrorMode(int wMode);

        ILog log = Logging.GetLogger(typeof(ProcessExecutionContext));
        /// <summary>
        /// Supplies the message format strings used for fatal log lines and inventory entries in
        /// LaunchProcess and MakeSubfolder.
        /// </summary>
        FrameworkResources res = new FrameworkResources();

        public ProcessExecutionContext(ConfigSettings settings)
            : base(settings)
        {
            log.InfoFormat("Instantiated ProcessExecutionContext");
            // The run starts as successful; in this class the Do methods only ever set it to
            // CompletedWithWarnings or CompletedWithErrors.
            Failed = CompletionStatus.CompletedSuccessfully;
        }

        public override void DoZip(string zipFileName, string sourceDir)
        {
            base.DoZip(zipFileName, sourceDir);

            // Only CompletedWithErrors stops later steps. CompletedWithWarnings, as set for an
            // external program that fails or cannot be started, lets them run.
            if (Failed == CompletionStatus.CompletedWithErrors)
            {
                return;
            }

            try
            {
                FileUtility.Zip(zipFileName, sourceDir);
            }
            catch (Exception)
            {
                // Recording the failure before rethrowing makes later zip, unzip, copy, delete,
                // directory and command steps on this context skip their work.
                Failed = CompletionStatus.CompletedWithErrors;
                throw;
            }
            MakeInventoryEntry("INFO", "Zip {0} ==> {1}", sourceDir, zipFileName);
            log.DebugFormat("FileUtility.Zip((\"{0}\", \"{1}\") completed", zipFileName, sourceDir);
        }

        public override void DoUnZip(string zipFileName, string destDir)
        {
            base.DoUnZip(zipFileName, destDir);
            if (Failed == CompletionStatus.CompletedWithErrors)
            {
                return;
            }

            try
            {
                FileUtility.UnZip(zipFileName, destDir);
            }
            catch (Exception)
            {
                Failed = CompletionStatus.CompletedWithErrors;
                throw;
            }
            // The placeholders are deliberately crossed so the entry reads archive first, for
            // example UnZip b.zip to C:\out.
            MakeInventoryEntry("INFO", "UnZip {1} to {0}", destDir, zipFileName);
            log.DebugFormat("FileUtility.UnZip(\"{0}\", \"{1}\") completed", zipFileName, destDir);
        }

        protected override void DoMkDir(string dirName)
        {
            base.DoMkDir(dirName);

            if (Failed == CompletionStatus.CompletedWithErrors)
            {
                return;
            }

            try
            {
                // MakeSubfolder writes its own inventory and log entries on failure, so this catch
                // only records the status.
                MakeSubfolder(dirName);
            }
            catch (Exception)
            {
                Failed = CompletionStatus.CompletedWithErrors;
                throw;
            }
        }

        public override void DoCopy(string sourceFilePath, string destDir)
        {
            base.DoCopy(sourceFilePath, destDir);
            
            if (Failed ==CompletionStatus.CompletedWithErrors)
            {
                return;
            }

            try
            {
                FileUtility.CopyFile(sourceFilePath, destDir, true);
            }
            catch (Exception)
            {
                Failed = CompletionStatus.CompletedWithErrors;
                throw;
            }
            MakeInventoryEntry("INFO","Copy {0} to {1}", sourceFilePath, destDir);
        }

        public override void DoDelete(string dirName)
        {
            base.DoDelete(dirName);

            if (Failed == CompletionStatus.CompletedWithErrors)
            {
                return;
            }

            try
            {
                FileUtility.DeleteTempFiles(dirName);
            }
            catch (Exception)
            {
                Failed = CompletionStatus.CompletedWithErrors;
                throw;
            }
        }

        public override void DoEcho(string message)
        {
            base.DoEcho(message);
            // Echo has no failure check: it runs even after an error and replaces lastStdOut with
            // the message. A later reader of lastStdOut then sees the echoed text instead of the
            // last program's output.
            lastStdOut = message;
            MakeInventoryEntry("ECHO", "{0}", message);
        }

        protected override void DoOtherCommand(string cmd, params string[] args)
        {
            // Quotes are removed before the base call so the base version and LaunchProcess both
            // see the bare command.
            cmd = FileUtility.StripQuotes(cmd);
            base.DoOtherCommand(cmd, args);

            if (Failed == CompletionStatus.CompletedWithErrors)
            {
                return;
            }

            try
            {
                LaunchProcess(cmd, args);
            }
            catch (Exception e)
            {
                // A timeout reaches this catch as an ApplicationException after LaunchProcess has
                // already set CompletedWithErrors. A program that cannot be started never gets
                // here, because LaunchProcess returns normally in that case.
                log.WarnFormat("Exception in LaunchProcess: {0}\n{1}", e.Message, e.StackTrace);
                Failed = CompletionStatus.CompletedWithErrors;
                throw;
            }
        }

        /// <summary>
        /// Polled while an external program runs, about every one and a half seconds. An override
        /// that returns true kills the program and fails the step; this version never aborts.
        /// </summary>
        public virtual bool AbortCheck()
        {
            return false;
        }

        protected string FindOnPath(string cmd)
        {
            cmd = FileUtility.StripQuotes(cmd);
            log.EnterMethod("FindOnPath", cmd);
            // A name that already points at an existing file, absolute or relative to the current
            // directory, is used unchanged without searching PATH.
            if (File.Exists(cmd))
            {
                log.DebugFormat("Given file exists: {0}.  Using it.", cmd);
                return cmd;
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            log.DebugFormat("path = {0}", path);
            string[] pathElements = path.Split(';');
            log.DebugFormat("Number of path elements = {0}", pathElements.Length);
            int returned = 0;
            string retval = string.Empty;
            // The empty extension comes first, so a name that already carries its extension, such
            // as tool.exe, matches as is.
            var extensions = new List<string> { "", ".exe", ".bat", ".cmd"};
            // Every directory and extension is tried without stopping at the first hit, so the
            // last match wins. With PATH C:\A;C:\B and robocopy.exe in both, returned is 2 and
            // retval is C:\B\robocopy.exe.
            foreach (var p in pathElements)
            {
                foreach (var s in extensions)
                {
                    string fName = string.Empty;
                    try
                    {
                        fName = Path.Combine(p, cmd + s);
                        if (File.Exists(fName))
                        {
                            log.DebugFormat("Got match at {0}", fName);
                            ++returned;
                            retval = fName;
                        }
                        else
                        {
                            log.VerboseFormat("No match with {0}", fName);
                        }
                    }
                    catch (Exception e)
                    {
                        // A bad PATH entry, for example one with invalid characters, is logged and
                        // skipped instead of ending the search.
                        log.Fatal("Exception during FindOnPath", e);
                        log.FatalFormat("Error in FindOnPath looking for {0} with extension \"{1}\"",
                            cmd, s);
                    }
                }
            }
            if (returned == 0)
            {
                log.DebugFormat("No match found for \"{0}\"", cmd);
            }
            else
            {
                log.DebugFormat("Found {0} hit{1}, using {2}", returned, (returned == 1) ? "" : "s", retval);
            }
            log.ExitMethod("FindOnPath");
            // An empty string means no match was found; LaunchProcess then hands the command to
            // the shell.
            return retval;
        }

        /// <summary>
        /// Launch a process based on the command.  A complete path to the command is
        /// required.
        /// </summary>
        /// <param name="cmd"></param>
        protected void LaunchProcess(string cmd, params string[] args)
        {
            cmd = cmd.Trim();
            log.InfoFormat("LaunchProcess({0}, {1})", cmd, string.Join(", ", args));
            MakeInventoryEntry("INFO", "External process: {0}", cmd);

            string sPath = FindOnPath(cmd);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            if (string.IsNullOrEmpty(sPath))
            {
                // With no file found, cmd /C runs the command, so shell built-ins still work. For
                // example, dir with the argument /b becomes cmd with arguments /C dir /b.
                startInfo.FileName = "cmd";
                startInfo.Arguments = string.Format("/C {0} {1}", cmd, string.Join(" ", args));
            }
            else
            {
                startInfo.FileName = sPath;
                startInfo.Arguments = string.Join(" ", args);
            }
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The working directory is taken from cmd as given, not from the resolved path, so a
            // bare name such as robocopy yields an empty directory.
            startInfo.WorkingDirectory = Path.GetDirectoryName(cmd);
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.ErrorDialog = true;
            // Redirecting standard output and error requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            log.DebugFormat("startInfo.FileName = {0}", startInfo.FileName);
            log.DebugFormat("startInfo.Arguments = {0}", startInfo.Arguments);
            log.DebugFormat("  given working directory = {0}", Path.GetDirectoryName(cmd));

            // Suppress dialog boxes we don't know about with error codes
            int SEM_FAILCRITICALERRORS = 3;
            // The previous mode is kept so it can be restored once Start has run, whether or not
            // Start succeeds.
            int oldSetting = SetErrorMode(SEM_FAILCRITICALERRORS);
            log.Debug("SetErrorMode(3)");
            
            using (Process proc = new Process())
            {
                proc.StartInfo = startInfo;
                try
                {
                    log.InfoFormat("External process started");
                    proc.Start();
                    log.InfoFormat("  External process hand-off completed");
                }
                catch (System.ComponentModel.Win32Exception e1)
                {
                    MakeInventoryEntry("ERROR","Unable to find external command {0}: {1} ({2}).  Remaining commands not executed.", cmd, e1.GetType().FullName, e1.Message);
                    log.DebugFormat("Unable to start or find command {0}{2}----------{2}{1}{2}----------", e1.Message,
                        e1.StackTrace, Environment.NewLine);
                    log.FatalFormat(res.ErrorMsg_UnknownCommand, cmd, e1.Message);
                    // A program that cannot be started only downgrades the run to warnings and
                    // returns without throwing, so DoOtherCommand and later steps carry on.
                    Failed = CompletionStatus.CompletedWithWarnings;
                    SetErrorMode(oldSetting);
                    return;
                }
                finally
                {
                    SetErrorMode(oldSetting);
                }

                Stopwatch watch = new Stopwatch();
                watch.Start();
                StringWriter sw = new StringWriter();
                // Work around off by one bug in wait mechanism -- always look at the results we have one time
                // before exiting the WaitForExit loop.  Peek is insufficient.  Ergo the WaitForExit(1000) with
                // the do-while construct below.  Both outputs are read while the process runs, so that
                // neither pipe fills up and the loop keeps its watch on the time.
                var stdOutReader = proc.StandardOutput.ReadToEndAsync();
                var stdErrReader = proc.StandardError.ReadToEndAsync();
                // Cleared up front so a step that throws before stderr is read leaves no text from
                // an earlier program in lastStdErr.
                lastStdErr = string.Empty;
                // 1440 minutes, measured by the stopwatch started right after the process
                // launched.
                int maxMinutes = 24 * 60;   // A whole day will suffice, even for half Tb of files
                do
                {
                    log.DebugFormat("Checking on external process");
                    // Each pass sleeps 500 ms, checks for an abort or timeout, then waits up to
                    // another second, so a long program is checked roughly every 1.5 seconds.
                    if (proc.HasExited) break;
                    System.Threading.Thread.Sleep(500);
                    if (AbortCheck() || watch.Elapsed.TotalMinutes > maxMinutes)
                    {
                        MakeInventoryEntry("ERROR", "Command {0} aborted", cmd);
                        // The child is killed before Failed is set and the exception is thrown, so
                        // it is not left running when the step fails.
                        proc.Kill();
                        log.FatalFormat(res.ErrorMsg_ExternalCommandTimedOut, cmd);
                        MakeInventoryEntry("ERROR", "{0} timed out or failed with exit = {1}", cmd, proc.ExitCode);
                        Failed = CompletionStatus.CompletedWithErrors;
                        throw new ApplicationException(string.Format(res.ErrorMsg_ExternalCommandTimedOut, cmd));
                    }
                } while (! proc.WaitForExit(1000));
            
                log.DebugFormat("External process has exited");
                // Result waits for the asynchronous read started before the loop to finish, which
                // gives the program's whole stdout.
                lastStdOut = stdOutReader.Result;
                // The exit code stays in lastResult for callers. A nonzero code counts only as a
                // warning, so the run goes on.
                lastResult = proc.ExitCode;
                if (proc.ExitCode == 0)
                {
                    log.DebugFormat("Completed {0} successfully", cmd);
                }
                else
                {
                    log.FatalFormat(res.ErrorMsg_ExternalCommandFailed, cmd, proc.ExitCode);
                    MakeInventoryEntry("ERROR", res.ErrorMsg_ExternalCommandFailed, cmd, proc.ExitCode);
                    Failed = CompletionStatus.CompletedWithWarnings;
                }

                // Records whether a stdout block was written, so that a blank line separates it
                // from a following stderr block.
                bool appendNewline = false;
                try
                {
                    if (lastStdOut.Length > 0)
                    {
                        // Each stream is framed as a heading line followed by lines holding <<<,
                        // the text and >>>. For stdout abc from tool.exe, that is stdout from
                        // process tool.exe:, then <<<, abc and >>>.
                        sw.Write("stdout from process {0}:{2}<<<{2}{1}{2}>>>",
                             cmd, lastStdOut, Environment.NewLine);
                        appendNewline = true;
                    }
                }
                catch (Exception e)
                {
                    sw.WriteLine("... Incomplete due to error while scanning ...{0}>>>", Environment.NewLine);
                    MakeInventoryEntry("WARN", "stdout for process may not have been captured.  See log for details");
                    log.ErrorFormat("Exception while scanning stdout: {0}", e.Message);
                }

                try
                {
                    lastStdErr = stdErrReader.Result;
                    if (lastStdErr.Length > 0)
                    {
                        if (appendNewline) sw.WriteLine();
                        sw.WriteLine("WARN: process stderr for {0}:{2}<<<{2}{1}{2}>>>", 
                            cmd, lastStdErr, Environment.NewLine);
                    }
                    else if (proc.ExitCode != 0)
                    {
                        // A failing exit with nothing on stderr is only logged at error level and
                        // adds no inventory entry.
                        log.Error("Returning error, but nothing written to stderr");
                    }

                }
                catch (Exception e)
                {
                    log.DebugFormat("Exception while scanning stderr: {0}", e.Message);
                }

                string s = sw.ToString();
                // Nothing reaches the inventory when the program printed nothing on either stream.
                // Otherwise the combined text becomes one INFO entry, and stderr is repeated at
                // fatal level in the log.
                if (s.Length > 0)
                {
                    log.Debug(s);
                    MakeInventoryEntry("INFO", s);
                    if (! string.IsNullOrEmpty(lastStdErr))
                    {
                        log.Fatal(lastStdErr);
                    }
                }
            }
        }

        /// <summary>
        /// Create a subfolder
        /// </summary>
        /// <param name="name">name of folder</param>
        protected override void MakeSubfolder(string name)
        {
            base.MakeSubfolder(name);
            try
            {
                // An existing directory is not an error; CreateDirectory also creates any missing
                // parent directories.
                if (! Directory.Exists(name))
                {
                    Directory.CreateDirectory(name);
                }
                else
                {
                    log.DebugFormat("subfolder {0} already exists", name);
                }
            }
            catch (Exception e)
            {
                // The failure goes to both the inventory and the log and is then rethrown, leaving
                // the status change to the caller, such as DoMkDir.
                MakeInventoryEntry("ERROR", "Exception while creating directory {0}:{2}{1}", name, e.Message, Environment.NewLine);
                log.FatalFormat(res.ErrorMsg_UnableToCreateFolder, name, e.Message);
                throw;
            }
        }
    }
}

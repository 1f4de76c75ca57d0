namespace Obrefen.CalveLor.BackupRestore
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Security.Principal;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Xml.Serialization;
    #region class BackupRestoreException

    /// <summary>
    /// Exceptions specific to this application.
    /// </summary>
    public class BackupRestoreException : Exception
    {
        /// <summary>
        /// Store a problem number corresponding to some application-level problem.  In the
        /// future, this may be used to map to a specific exit code.
        /// </summary>
        private BackupRestoreProblem m_problem;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="problem">Basic category of the problem</param>
        /// <param name="message">Additional specifics</param>
        public BackupRestoreException(BackupRestoreProblem problem, string message) : base(message)
        {
            m_problem = problem;
        }

        /// <summary>
        /// Access the basic category of the problem
        /// </summary>
        public BackupRestoreProblem Problem
        {
            get { return m_problem; }
        }
    }
    #endregion

    /// <summary>
    /// Base class for supporting backup and restore operations.
    /// </summary>
    public class BackupRestore : IBackupRestore
    {
        /// <summary>
        /// Version information is normally supplied from outside via a CLI property
        /// </summary>
        private const string InternalVersion = "20090521_1233_1";

        /// <summary>
        /// Holder of program settings, filled initially with defaults and subsequently
        /// updated with settings supplied via the command-line interface and other means.
        /// </summary>
        protected ConfigSettings actualSettings = null;

        /// <summary>
        /// Receives step and completion notifications. Execute replaces null with a MuteMonitor, so
        /// later calls need no null checks.
        /// </summary>
        protected IBackupRestoreMonitor monitor = null;
        /// <summary>
        /// When null, user-facing messages go only to the log. ExecuteHelper always sets it to null
        /// before starting the worker thread.
        /// </summary>
        protected TextWriter stdOut;

        /// <summary>
        /// Maintain progress logging with log4net
        /// </summary>
        protected log4net.ILog log = Logging.GetLogger(typeof (BackupRestore));

        /// <summary>
        /// Maintain final result of operation
        /// </summary>
        protected int returnCode = 0;

        /// <summary>
        /// Maintain a human-friendly explanation of whatever problem kept the class from
        /// succeeding
        /// </summary>
        protected string returnCodeExplanation = string.Empty;

        /// <summary>
        /// Assigned in Initialize. ReadConfiguration and Execute both format messages with it, so
        /// Initialize must run before either of them.
        /// </summary>
        private FrameworkResources res;

        // If we're told not to execute, we can set this to false
        private volatile bool continueExecuting = true;

        #region Singleton object

        /// <summary>
        /// Created by the first getInstance call. Every later call returns the same object.
        /// </summary>
        private static BackupRestore theInstance = null;

        /// <summary>
        /// Access the shared instance, creating it on first use.
        /// </summary>
        /// <returns>the shared backup/restore instance</returns>
        public static IBackupRestore getInstance()
        {
            if (theInstance == null)
            {
                theInstance = new BackupRestore();
            }
            return theInstance;
        }

    #endregion

        #region Private implementation details

        /// <summary>
        /// Read the relevant config file (passed on command line or default) and
        /// return what's in there.
        /// </summary>
        /// <returns>defaults from backupRestoreConfig.xml; errors if no such file</returns>
        private BackupRestoreConfiguration ReadConfiguration(string configFilePath)
        {
            // This only logs. A null path also takes this branch and then fails the existence
            // check below.
            if (configFilePath != DefaultConfigurationFile)
            {
                log.DebugFormat("Using non-standard configuration file {0}", configFilePath);
            }

            // A missing argument and a missing file are both fatal. The caller gets a
            // BackupRestoreException with NoConfigurationFile.
            if (String.IsNullOrEmpty(configFilePath) || !File.Exists(configFilePath))
            {
                var message = string.Format(res.ErrorMsg_ConfigNotFound, configFilePath);

                // Ensure message reaches the user
                if (stdOut != null)
                {
                    stdOut.WriteLine(message);
                }

                log.Fatal(message);
                throw new BackupRestoreException(BackupRestoreProblem.NoConfigurationFile, message);
            }
            // Errors from reading or deserializing the file propagate unchanged to the caller.
            return BackupRestoreConfiguration.ReadConfiguration(configFilePath);
        }
        #region Default settings

        /// <summary>
        /// Return a dictionary of default settings, which the command-line interface and
        /// other configuration files may override.
        /// </summary>
        /// <returns>a dictionary of default key/value settings</returns>
        protected Dictionary<string, string> GetDefaultSettings()
        {
            // TEMP takes precedence, and GetTempPath is used only when the variable is unset. An
            // empty TEMP value is not null, so ?? keeps it.
            string tempDir = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath();

            // An empty value falls back to a relative .\temp, which depends on the current
            // directory and gets no backupWorkarea part. Otherwise, e.g. C:\Temp gives
            // C:\Temp\backupWorkarea and tempDir C:\Temp\backupWorkarea\assembly.
            tempDir = string.IsNullOrEmpty(tempDir) ? ".\\temp" : Path.Combine(tempDir, "backupWorkarea"); 

            // Establish some basic settings, based on how we're running.
            var overriddenSettings = new Dictionary<string, string>
                                         {
                                             {"installDir", FileUtility.GetExecutingDirectory()},
                                             {"rootDir", tempDir},
                                             {"tempDir", Path.Combine(tempDir, "assembly")},
                                             {"saveFile", null},
                                             {"product", ""},
                                             {"configFile", DefaultConfigurationFile},
                                             {"operation", "help"},
                                             {"help", "False"},
                                             {"validate", "False"},
                                             {"noExecute", "False"},
                                             {"executeWithErrors", "False"},
                                             {"verbose", "False"},
                                             {"waitForConfirm", "False"},
                                             {"cleanup", "$cleanup"},
                                             {"cleanupAfterCancel", "$cleanupAfterCancel"},
                                             {"setup", "$setup"},
                                             {"exeName", Environment.GetCommandLineArgs()[0]}, // Capture before later usage
                                             {"machineName", Environment.MachineName},
                                             {"commandLine", Environment.CommandLine},
                                             {"HKLM", "HKEY_LOCAL_MACHINE"},
                                             {"HKLMObrefen", @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrefen"},
                                             {"parameters", String.Empty},
                                         };

            // The fallback log folder sits beside the executing assembly, e.g. <assembly
            // folder>\Logs.
            string logLocation = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs");

            // Override the temp folder if inventory's log config/init is present/hasn't been clobbered.
            string logDir = Logging.GetInventoryLogDir();
            // logDir is added after the initializer. A null or empty inventory value selects the
            // assembly-relative folder.
            overriddenSettings["logDir"] = string.IsNullOrEmpty(logDir) ? logLocation : logDir;

            return overriddenSettings;
        }

        #endregion

        #region Interaction with Actions
        /// <summary>
        /// Create the Executor object we'll be using to drive the entire backup or restore
        /// operation.
        /// </summary>
        /// <param name="actualSettings">the effective program settings</param>
        /// <returns></returns>
        private IExecutionContext GetExecutionContext(ConfigSettings actualSettings)
        {
            IExecutionContext executor = null;

            // Both context types receive the same action list. NoExecute only decides which
            // context the actions are run against.
            if (actualSettings.NoExecute)
            {
                log.Debug("GetExecutionContext returning a non-executing context");
                executor = new BaseExecutionContext(actualSettings);
            }
            else
            {
                log.Debug("GetExecutionContext returning an executing context");
                executor = new ProcessExecutionContext(actualSettings);
            }

            // Both context types get the operation here, after construction.
            executor.Operation = actualSettings.Operation;
            return executor;
        }

        /// <summary>
        /// Create the Action Factory we'll be using to generate the packaging portion of
        /// backup operations and the unpackaging portion of restore operations
        /// </summary>
        /// <param name="actualSettings">the effective program settings</param>
        /// <returns></returns>
        private IActionFactory GetActionFactory(ConfigSettings actualSettings)
        {
            // The factory is built from settings that still hold any caller-supplied saveFile.
            IActionFactory factory = new BaseActionFactory(actualSettings);
            // SaveFile is then overwritten with the factory's PackagePath. From here on that is
            // the effective package location.
            actualSettings.SaveFile = factory.PackagePath;
            log.DebugFormat("Setting actualSettings[\"saveFile\"] = {0}", actualSettings.SaveFile);
            return factory;
        }

        #endregion
        #endregion

        #region Operational Methods

        /// <summary>
        /// Resets the result, loads the configuration and builds the action lists. It must run
        /// after actualSettings is assigned and before Execute. It throws BackupRestoreException
        /// for a missing configuration file, and for unknown references unless executeWithErrors is
        /// set.
        /// </summary>
        protected void Initialize()
        {
            // Only returnCode is reset here. returnCodeExplanation keeps the previous run's text
            // until Execute writes a new one.
            returnCode = 0;

            // Cache the resource source...eventually replaceable with one from another assembly
            res = new FrameworkResources();

            log.DebugFormat("Directory.GetCurrentDirectory = {0}", Directory.GetCurrentDirectory());
            log.DebugFormat("FileUtility.ExecutingDirectory = {0}", FileUtility.GetExecutingDirectory());
            log.DebugFormat("DefaultConfig = {0}", DefaultConfigurationFile);
            log.DebugFormat("Executing assembly location = {0}", Assembly.GetExecutingAssembly().Location);

            // If we can track a version for this build, record the datestamp/version to the log
            try
            {
                // The assembly file's last write time is logged as a build date next to
                // InternalVersion, e.g. 2009-05-21T12:33:00Z/20090521_1233_1.
                string currentVersionLocation = Assembly.GetExecutingAssembly().Location;
                DateTime buildDate = File.GetLastWriteTimeUtc(currentVersionLocation);
                string dateFragment = buildDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // Log the version information to track who's updating with what.
                log.InfoFormat("Backup/Restore version info: {0}/{1}", dateFragment, InternalVersion);
            }
            catch (Exception vie)
            {
                // Version logging is best effort. A failure only logs a warning, so initialization
                // continues.
                log.WarnFormat("Exception getting version info: {0}", vie.Message);
            }

            // Slurp settings into local variables
            bool verbose = actualSettings.Verbose;
            bool waitForConfirm = actualSettings.WaitForConfirm;
            bool executeWithErrors = actualSettings.ExecuteWithErrors;

            // =========
            // With the proper configuration file loaded, we ask it to describe the recipe for the requested operations
            BackupRestoreConfiguration cfg = ReadConfiguration(actualSettings.ConfigFile);

            // Write final settings to standard out if asked
            if (verbose && stdOut != null)
            {
                // Keys are sorted case-insensitively through ToLower, so configFile, exeName and
                // HKLM interleave regardless of case.
                stdOut.WriteLine(res.FinalSettingsTitle);
                foreach (string key in 
                    actualSettings.Keys.OrderBy(a => a.ToLower()))
                {
                    stdOut.WriteLine(res.FinalSettingsFormat, key, actualSettings[key]);
                }
            }
            
            // If we've been asked to validate, perform that function instead and we're done.
            if (actualSettings.Validate)
            {
                // On this path validation replaces building the actions. The actions and
                // cleanupAfterCancelActions fields are not rebuilt.
                if (!cfg.Validate())
                {
                    log.FatalFormat("Validation failed.  Skipping execution");
                    // Return code 2 marks a failed validation.
                    returnCode = 2;
                }
            }
            else
            {
                // =========
                // Choose an action factory, finalize the necessary components of the
                // Settings, and prepare to execute.
                IActionFactory factory = GetActionFactory(actualSettings);

                // =========
                // Build a list of what needs to be done to satisfy this request.
                string thingsToDo = string.Join(",", new string[] 
                    {actualSettings.Setup, actualSettings.Product, actualSettings.Cleanup});
                // The pieces are joined and split again, so a product with commas yields several
                // targets. Product "a,b" gives Setup, a, b, Cleanup in that order. Empty pieces
                // are skipped by GetActions.
                actions = cfg.GetActions(factory, thingsToDo.Split(','), actualSettings.Operation);

                // Handle missing dependencies...may be overridden by the caller
                if (factory.MissingReferences.Count > 0 && !executeWithErrors)
              {
                    // Code 3 is set before the throw. The throw leaves ExecuteHelper before the
                    // worker thread is created, so currentThread stays null and no action runs.
                    returnCode = 3;
                    log.Fatal(res.ErrorMsg_InvalidReference);
                    foreach (string item in factory.MissingReferences)
                    {
                        log.FatalFormat(res.IndentedItem, item);
                    }
                    log.Fatal(res.ErrorMsg_AbortingWithAdvice);

                  // Unknown references are fatal unless errors are explicitly tolerated
                  throw new BackupRestoreException(
                     BackupRestoreProblem.InvalidProductName,
                     res.ErrorMsg_InvalidReference);
                }

              // Preserves pre-existing behavior for support on existing TestTrack ticket
              if (factory.MissingReferences.Count > 0)
                {
                    // Reached only when executeWithErrors let missing references through. They are
                    // reported and the run continues.
                    if (stdOut != null) 
                    {
                        stdOut.WriteLine(res.ErrorMsg_ProblemReferences);
                        foreach (string item in factory.MissingReferences) 
                        {
                            stdOut.WriteLine(res.IndentedItem, item);
                        }
                    }
                    log.Error(res.ErrorMsg_IgnoringError);
                }

                // The cancel list is built before execution. CleanupAfterCancel may name several
                // comma-separated targets.
                cleanupAfterCancelActions = cfg.GetActions(factory, actualSettings.CleanupAfterCancel,
                                                           actualSettings.Operation);

                // A Cancel from an earlier run leaves the flag false, so it must be reset before
                // each execution.
                continueExecuting = true;
            }
        }

        /// <summary>
        /// Worker-thread body. It runs the actions in order and maps the context's final status to
        /// returnCode. At the end it always clears currentThread under brLock and pulses waiters,
        /// including after a caught exception.
        /// </summary>
        protected void Execute()
        {
            // Slurp settings into local variables
            bool verbose = actualSettings.Verbose;
            bool waitForConfirm = actualSettings.WaitForConfirm;
            bool executeWithErrors = actualSettings.ExecuteWithErrors;
            Logging.EnterMethod(log, "Execute");

            // Configure a null-object (basically) monitor to handle no-monitor cases
            monitor = monitor ?? new MuteMonitor();

            try 
            {
                IExecutionContext executor = GetExecutionContext(actualSettings);

                // Notify that we're ready for an execution; a Cancel already requested stands
                if (!monitor.StepCompleted(0, actions.Count, 0, null, null))
                {
                    // Step 0 of N is reported before any action runs. A monitor returning false
                    // here cancels the run before the first action.
                    continueExecuting = false;
                }

                // continueExecuting is volatile, so a Cancel from another thread is seen at the
                // next step boundary. A step that is already running is not interrupted.
                for (int step = 0; step < actions.Count && continueExecuting; step++) 
                {
                    Action<IExecutionContext> currentAction = actions[step];
                    log.DebugFormat("Executing step {0}", step);

                    try 
                    {
                        currentAction(executor);

                        // Notify monitors of step's completion
                        if (!monitor.StepCompleted(step + 1, actions.Count, 
                                                  executor.LastResult, 
                                                  executor.LastStdOut, executor.LastStdErr)) 
                        {
                            // A false return stops the loop after this step, and the cancel
                            // cleanup below then runs.
                            continueExecuting = false;
                        }
                    }
                    catch (FileNotFoundException fe)
                    {
                        log.Fatal(fe.Message);
                        // With executeWithErrors the failed step is skipped and the loop
                        // continues. A step that threw gets no StepCompleted notification.
                        if (executeWithErrors) 
                        {
                            log.Info(res.ErrorMsg_IgnoringError);

                            // Ensure message reaches the user
                            if (stdOut != null)
                            {
                                stdOut.WriteLine(res.ErrorMsg_IgnoringError);
                            }
                        }
                        else 
                        {
                            log.Fatal(res.ErrorMsg_AbortingWithAdvice);
                            // break ends the loop without clearing continueExecuting. The cancel
                            // cleanup is skipped, and the result comes from executor.Failed.
                            break;
                        }
                    }
                    catch (DirectoryNotFoundException de)
                    {
                        log.Fatal(de.Message);
                        if (executeWithErrors) 
                        {
                            log.Info(res.ErrorMsg_IgnoringError);

                            // Ensure message reaches the user
                            if (stdOut != null)
                            {
                                stdOut.WriteLine(res.ErrorMsg_IgnoringError);
                            }
                        }
                        else 
                        {
                            log.Fatal(res.ErrorMsg_AbortingWithAdvice);
                            break;
                        }
                    }
                    catch (ExecutionException) 
                    {
                        // If already logged, don't duplicate error message
                        if (executeWithErrors) 
                        {
                            log.Info(res.ErrorMsg_IgnoringError);

                            // Ensure message reaches the user
                            if (stdOut != null)
                            {
                                stdOut.WriteLine(res.ErrorMsg_IgnoringError);
                            }
                        }
                        else 
                        {
                            log.Fatal(res.ErrorMsg_AbortingWithAdvice);
                            break;
                        }
                    }
                }

                // Only a cancel reaches here, not a break on error. Each cleanup delegate has its
                // own try, so one failure does not stop the rest.
                if (!continueExecuting) 
                {
                    log.WarnFormat("continueExecuting == false!  Doing some cleanup and setting status to Canceled");
                    foreach (Action<IExecutionContext> cleanup in cleanupAfterCancelActions)
                    {
                        try 
                        { 
                            cleanup(executor); 
                        }
                        catch (Exception e)
                        {
                            log.Fatal(e.Message);
                        }
                    }

                    // This is set after the cleanup, so Canceled replaces whatever status the
                    // actions left.
                    executor.Failed = CompletionStatus.Canceled;
                }

                if (waitForConfirm)
                {
                    // This blocks the worker thread until a key is pressed on the console.
                    // ResultOfExecution callers keep waiting meanwhile.
                    Console.ReadKey();
                }

                log.DebugFormat("Execute finish with {0}", executor.Failed.ToString());
                // Codes: 0 success, 100 warnings, 200 errors, 1000 canceled, 220 any other status.
                // The exception handlers below use 210 and 220.
                switch (executor.Failed) 
                {
                    case CompletionStatus.CompletedSuccessfully:
                        if (stdOut != null)
                        {
                            // Clean termination
                            stdOut.WriteLine(res.InfoMsg_Completed, actualSettings.Operation);
                        }

                        returnCode = 0;
                        returnCodeExplanation = string.Format(res.InfoMsg_Completed, actualSettings.Operation);

                        // Notify monitors of final result
                        monitor.OperationCompleted(returnCode, returnCodeExplanation);
                        break;

                    case CompletionStatus.CompletedWithWarnings:
                        if (stdOut != null)
                        {
                            // Clean termination
                            stdOut.WriteLine(res.InfoMsg_CompletedWithWarnings, actualSettings.Operation);
                        }

                        returnCode = 100;
                        returnCodeExplanation = string.Format(res.InfoMsg_CompletedWithWarnings, actualSettings.Operation);

                        // Notify monitors of final result
                        monitor.OperationCompletedWithWarnings(returnCode, returnCodeExplanation);
                        break;

                    case CompletionStatus.CompletedWithErrors:
                        if (stdOut != null)
                        {
                            // Clean termination
                            stdOut.WriteLine(res.InfoMsg_CompletedWithErrors, actualSettings.Operation);
                        }

                        returnCode = 200;
                        returnCodeExplanation = string.Format(res.InfoMsg_CompletedWithErrors, actualSettings.Operation);

                        // Notify monitors of final result
                        monitor.OperationFailed(returnCode, returnCodeExplanation);
                        break;

                    case CompletionStatus.Canceled:
                        if (stdOut != null)
                        {
                            // Clean termination
                            stdOut.WriteLine(res.InfoMsg_Canceled, actualSettings.Operation);
                        }

                        returnCode = 1000;
                        returnCodeExplanation = string.Format(res.InfoMsg_Canceled, actualSettings.Operation);

                        // Notify monitors of final result
                        monitor.OperationCompleted(returnCode, returnCodeExplanation);
                        break;

                    default:
                        returnCode = 220;
                        returnCodeExplanation = string.Format(res.ErrorMsg_UnknownError, "", "");

                        // Notify monitors of final result
                        monitor.OperationFailed(returnCode, returnCodeExplanation);
                        break;
                }
            }
            catch (ApplicationException ap)
            {
                // ApplicationException is caught before Exception, so it gets 210 instead of 220.
                log.ErrorFormat("ApplicationException: {0}\n{1}", ap.Message, ap.StackTrace);
                // Ensure message reaches the user
                if (stdOut != null)
                {
                    stdOut.WriteLine();
                    stdOut.WriteLine(res.ErrorMsg_InvalidRequest, ap.Message);
                }
                returnCode = 210;
                returnCodeExplanation = string.Format(res.ErrorMsg_ExternalCommandFailed, ap.Message, "");

                // Notify monitors of final result
                monitor.OperationFailed(returnCode, returnCodeExplanation);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Other Exception ({2}): {0}\n{1}", ex.Message, ex.StackTrace, ex.GetType().FullName);
                // Ensure message reaches the user
                if (stdOut != null)
                {
                    stdOut.WriteLine();
                    stdOut.WriteLine(res.ErrorMsg_UnknownError, ex.Message, ex.StackTrace);
                }
                returnCode = 220;
                returnCodeExplanation = string.Format(res.ErrorMsg_UnknownError, ex.Message, "");

                // Notify monitors of final result
                monitor.OperationFailed(returnCode, returnCodeExplanation);
            }

            // Notify potential waiters when we're done; signal end of execution
            lock (brLock)
            {
                log.Info("Finished execute.  Pulsing all");
                // This runs on every path out of the try. Clearing currentThread under the lock is
                // what lets ResultOfExecution stop waiting and read returnCode.
                currentThread = null;
                Monitor.PulseAll(brLock);
            }
        }

        #region Helper Pattern
        /// <summary>
        /// Null arguments keep the values from GetDefaultSettings. Here configFile stays
        /// DefaultConfigurationFile.
        /// </summary>
        void IBackupRestore.Execute(string product, string operation, string saveFile, string installDir, IBackupRestoreMonitor monitor)
        {
            ExecuteHelper(product, operation, saveFile, installDir, null, monitor);
        }

        void IBackupRestore.Execute(string product, string operation, string saveFile, string installDir, string configFile, IBackupRestoreMonitor monitor)
        {
            ExecuteHelper(product, operation, saveFile, installDir, configFile, monitor);
        }

        /// <summary>
        /// Builds the settings and action lists on the caller's thread, then starts Execute on a
        /// new thread. Errors from Initialize surface here as exceptions, not through
        /// ResultOfExecution.
        /// </summary>
        protected void ExecuteHelper(string product, string operation, string saveFile, string installDir, string configFile, IBackupRestoreMonitor monitor)
        {
            // Normalized before it is stored, so this.monitor is never null during a run.
            monitor = monitor ?? new MuteMonitor();

            lock (brLock)
            {
                // One run at a time per instance. currentThread is set below and cleared only at
                // the end of Execute.
                if (currentThread != null)
                {
                    throw new BackupRestoreException(BackupRestoreProblem.ExecutionAlreadyInProgress,
                                                     "Thread already running");
                }

                // Construct an initialized defaults dictionary
                Dictionary<string, string> overriddenSettings = GetDefaultSettings();

                // Override values we have that are non-null
                if (product != null) overriddenSettings["product"] = product;
                if (operation != null) overriddenSettings["operation"] = operation;
                if (saveFile != null) overriddenSettings["saveFile"] = saveFile;
                if (installDir != null) overriddenSettings["installDir"] = installDir;
                if (configFile != null) overriddenSettings["configFile"] = configFile;
                actualSettings = new ConfigSettings(overriddenSettings);
                this.monitor = monitor;

                // Runs started here report only through the monitor and the log, never to standard
                // output.
                stdOut = null;
                // Initialize runs under brLock, so a concurrent caller blocks until the actions
                // are built or Initialize throws.
                Initialize();
                log.Debug("ExecuteHelper creating worker thread");
                // currentThread is assigned before Start and inside the lock. Execute's final lock
                // waits for this block to exit, so it cannot clear the field first.
                currentThread = new Thread(Execute);
                currentThread.Name = "BackupRestoreHelper";
                log.Debug("ExecuteHelper Starting worker thread");
                currentThread.Start();
                log.Debug("ExecuteHelper finished");
            }
        }

        bool IBackupRestore.IsExecuting()
        {
            // This is intentionally unlocked; reading a reference should be atomic, and we want the
            // polling to not be held up by a (likely) lengthy execution.
            return currentThread != null;
        }

        void IBackupRestore.Cancel(bool immediate, bool cleanup)
        {
            // This only requests a stop. The current step finishes, then the cancel cleanup runs
            // and the result becomes 1000.
            continueExecuting = false;
        }

        /// <summary>
        /// Returns returnCode once no run is active, or -1 if the run is still going after the
        /// wait. If no run was ever started, it returns the last returnCode, 0 at first.
        /// </summary>
        int IBackupRestore.ResultOfExecution(TimeSpan maximumWaitTime)
        {
            int answer;

            lock (brLock)
            {
                if (currentThread != null)
                {
                    log.WarnFormat("Pending currentThread {0} not finished", currentThread.Name);
                    // Monitor.Wait rejects a timeout above Int32.MaxValue milliseconds, which
                    // TimeSpan.MaxValue exceeds, so it is mapped to the infinite timeout.
                    if (maximumWaitTime == TimeSpan.MaxValue)
                    {
                        log.WarnFormat("Given maximumWaitTime = {0} msec.  Changing it to -1 msec.", maximumWaitTime.TotalMilliseconds);
                        maximumWaitTime = Timeout.InfiniteTimeSpan;
                    }
                    // Wait releases brLock so Execute's final block can take it and pulse. A
                    // single pulse or the timeout ends the wait, and the state is checked again
                    // below.
                    Monitor.Wait(brLock, maximumWaitTime);
                }

                if (currentThread != null)
                {
                    log.WarnFormat("currentThread {0} still pending", currentThread.Name);
                    // -1 means the run is still active after the wait.
                    answer = -1;
                }
                else
                {
                    log.DebugFormat("ResultOfExecution returning {0}", returnCode);
                    answer = returnCode;
                }
            }
            return answer;
        }
        #endregion
        #endregion

        /// <summary>
        /// Store the configuration file path for this application, to support setup/config operations
        /// </summary>
        public static string DefaultConfigurationFile = Path.Combine(FileUtility.GetExecutingDirectory(), "BackupRestoreConfig.xml");

    #region Internal state variables

        /// <summary>
        /// Maintain the sequential steps (as a collection of delegates) we wish to perform in this
        /// operation.
        /// </summary>
        private List<Action<IExecutionContext>> actions;

        /// <summary>
        /// Maintain the sequential steps (as a collection of delegates) we wish to perform in the
        /// event this operation is canceled.
        /// </summary>
        private List<Action<IExecutionContext>> cleanupAfterCancelActions;

        #endregion
        
        #region BR-associated per-instance synchronization support
        /// <summary>
        /// Guards currentThread and the start/finish handshake between ExecuteHelper, Execute and
        /// ResultOfExecution.
        /// </summary>
        private Object brLock = new Object();
        /// <summary>
        /// Non-null exactly while a run started by ExecuteHelper is active.
        /// </summary>
        private Thread currentThread = null;
        #endregion

        #region NullObject monitor implementation		
        /// <summary>
        /// Null object. StepCompleted always returns true, so a run without a monitor never cancels
        /// itself, and the completion callbacks do nothing.
        /// </summary>
        private class MuteMonitor : IBackupRestoreMonitor
        {
            public bool StepCompleted(int actionNumber, int totalActions, int lastResult,
                                      string lastStdOut, string lastStdErr)
            {
                return true;
            }

            public void OperationCompleted(int status, string statusMsg)
            {
            }

            public void OperationCompletedWithWarnings(int status, string statusMsg)
            {
            }

            public void OperationFailed(int status, string statusMsg)
            {
            }
        }
        #endregion
    }
}

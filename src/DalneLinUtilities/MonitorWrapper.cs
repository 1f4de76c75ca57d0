/*
 * Adapts a running backup or restore to the IBackupRestoreMonitor callbacks. StepCompleted records
 * each step's result and forwards it to Feedback. WaitForCompletion blocks the calling thread
 * until the operation stops executing, then sets HasCompleted. Both methods pulse monitorLock to
 * wake threads waiting on it, and failures and warnings appear in a message box captioned with
 * Operation.
 */
using log4net;
using System;
using System.Linq;
using System.Threading;
using Obrefen.CalveLor.BackupRestore;

namespace Obrefen.CalveLor.BackupRestoreUtil
{
    class MonitorWrapper : IBackupRestoreMonitor
    {
        readonly ILog log = LogManager.GetLogger(typeof(MonitorWrapper));

        /// <summary>
        /// Callback to report step progress
        /// </summary>
        public Action<int, int, int> Feedback { get; set; }

        public IBackupRestore BackupRestorer { get; set; }

        /// <summary>
        /// Holds the latest step result from StepCompleted; WaitForCompletion later overwrites it
        /// with the value from ResultOfExecution.
        /// </summary>
        public int Status { get; set; }

        public bool HasCompleted { get; set; }

        readonly TimeSpan maxWaitTime = Timeout.InfiniteTimeSpan; // Forever

        /// <summary>
        /// Used to protect the monitor itself 
        /// </summary>
        private object monitorLock = new object();

        public string Operation { get; set; }

        public MonitorWrapper(Action<int, int, int> action, IBackupRestore br, string operation)
        {
            this.Feedback = action;
            this.BackupRestorer = br;
            this.HasCompleted = false;
            this.Operation = operation;
        }

        /// <summary>
        /// Uses the thread's name when it has one, else its managed thread id, so log lines can
        /// tell threads apart.
        /// </summary>
        static string CurrentThreadName
        {
            get
            {
                return (String.IsNullOrEmpty(Thread.CurrentThread.Name))
                    ? Thread.CurrentThread.ManagedThreadId.ToString()
                    : Thread.CurrentThread.Name;
            }
        }

        public void WaitForCompletion()
        {
            log.DebugFormat("Thread {0} waiting for completion", CurrentThreadName);
            do
            {
                // Asks for the result with no time limit, then re-checks IsExecuting and loops
                // while the operation still runs. Status therefore ends as the value returned once
                // execution has stopped.
                this.Status = BackupRestorer.ResultOfExecution(maxWaitTime);
                if (!BackupRestorer.IsExecuting())
                {
                    break;
                }
                else
                {
                    log.DebugFormat("Not finished yet: {0}", Status);
                }
            } while (true);
            log.DebugFormat("Thread {0} returned from ResultOfExecution with value {1}",
                CurrentThreadName, this.Status);
            // PulseAll must be called while holding monitorLock, and setting HasCompleted under
            // the same lock means woken waiters see the flag.
            lock (monitorLock)
            {
                HasCompleted = true;
                Monitor.PulseAll(monitorLock);
            }
        }

        public bool StepCompleted(int actionNumber, int totalActions, int lastResult, string lastStdOut, string lastStdErr)
        {
            lock (monitorLock)
            {
                Status = lastResult;
                log.DebugFormat("StepCompleted({0}, {1}, {2}, {3})", actionNumber, totalActions, lastResult, " ");
                // Feedback runs while monitorLock is held, so any thread needing the lock waits
                // until the callback returns.
                if (Feedback != null)
                {
                    Feedback(actionNumber, totalActions, lastResult);
                }
                Monitor.PulseAll(monitorLock);
            }
            // Returns true on every step, whatever lastResult is.
            return true;
        }

        public void OperationCompleted(int status, string statusMsg)
        {
            log.InfoFormat("OperationCompleted({0}, \"{1}\")", status, statusMsg);
        }

    public void OperationCompletedWithWarnings(int status, string statusMsg)
    {
        log.InfoFormat("OperationCompletedWithWarnings({0}, \"{1}\")", status, statusMsg);
        System.Windows.Forms.MessageBox.Show(statusMsg, String.Format(
            Obrefen.CalveLor.BackupRestore.BackupRestoreFramework.InfoMsg_CompletedWithWarnings, Operation));
    }

        public void OperationFailed(int status, string statusMsg)
        {
            log.InfoFormat("OperationFailed({0}, \"{1}\")", status, statusMsg);
            System.Windows.Forms.MessageBox.Show(statusMsg, String.Format(
                Obrefen.CalveLor.BackupRestore.BackupRestoreFramework.InfoMsg_CompletedWithErrors, Operation));
        }
    }
}

/*
 * Starts a backup or restore for a product, given an operation, save file, install directory and
 * monitor. The second overload also takes a configuration file. Callers can poll, cancel, or wait
 * up to a time limit for the integer result.
 */
using System;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IBackupRestore
    {
        void Execute(string product,
                string operation,
                string saveFile,
                string installDir,
                IBackupRestoreMonitor monitor);

        void Execute(string product,
                string operation,
                string saveFile,
                string installDir,
                string configFile,
                IBackupRestoreMonitor monitor);

        bool IsExecuting();
        void Cancel(bool immediate, bool cleanup);
        int ResultOfExecution(TimeSpan maximumWaitTime);
    }
}

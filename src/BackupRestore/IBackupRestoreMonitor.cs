/*
 * Receives a callback after each action with its position, exit code and output, then one of three
 * final callbacks.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    public interface IBackupRestoreMonitor
    {
        bool StepCompleted(int actionNumber, int totalActions, int lastResult, string lastStdOut, string lastStdErr);
        void OperationCompleted(int status, string statusMsg);
        void OperationCompletedWithWarnings(int status, string statusMsg);
        void OperationFailed(int status, string statusMsg);
    }
}

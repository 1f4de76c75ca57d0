/*
 * Error categories a backup or restore run can report, with zero meaning unknown.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    public enum BackupRestoreProblem
    {
        UnknownProblem = 0,
        ExecutionAlreadyInProgress,
        NoConfigurationFile,
        InvalidProductName,
        InvalidOperation,
        InvalidSaveFile,
        InvalidInstallDir
    }
}

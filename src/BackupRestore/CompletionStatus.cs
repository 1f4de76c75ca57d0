/*
 * Final outcome of a run: success, with warnings, with errors, or canceled.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    public enum CompletionStatus
    {
        CompletedSuccessfully,
        CompletedWithWarnings,
        CompletedWithErrors,
        Canceled
    }
}

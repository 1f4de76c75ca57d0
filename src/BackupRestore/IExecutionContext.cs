/*
 * Per-run state and services passed to every action. It holds the settings, the current directory,
 * the operation, the last command's exit code and output, and a failure status. Actions use it to
 * run commands, zip, unzip, copy, delete, echo, and record or verify inventory entries.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    public interface IExecutionContext
    {
        ConfigSettings Settings { get; }
        CompletionStatus Failed { get; set; }

        void DoCommand(string command, params string[] args);
        void DoZip(string zipFileName, string sourceDir);
        void DoUnZip(string zipFileName, string destDir);
        void DoCopy(string sourceFilePath, string destDir);

        void DoDelete(string path);

        void DoEcho(string message);

        void MakeInventoryEntry(string label, string entry);

        void MakeInventoryEntry(string label, string entryFormat, params object[] args);

        void DoVerifyInventory(string field, string expectedValue);

        string CurrentDirectory { get; set; }
        string Operation { get; set; }
        int LastResult { get; }
        string LastStdOut { get; }
        string LastStdErr { get; }

        void Completed(string note);
    }
}

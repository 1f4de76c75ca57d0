/*
 * Plugin that looks up an executable action by name.
 */
using System;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IBackupRestorePlugin
    {
        Action<IExecutionContext> GetAction(string name);
    }
}

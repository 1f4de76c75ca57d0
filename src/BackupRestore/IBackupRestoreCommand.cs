/*
 * A reversible step with Do and UnDo.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    public interface IBackupRestoreCommand
    {
        void Do();
        void UnDo();
    }
}

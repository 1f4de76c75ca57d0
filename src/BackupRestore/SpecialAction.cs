/*
 * Internal callback type taking a command string and variable arguments.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    internal delegate void SpecialAction(string cmd, params string[] args);
}

/*
 * A module's action type, version, command text and platforms, all settable.
 */
using System;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IModuleDescription
    {
        string ActionType { get; set; }
        string Version { get; set; }
        string Cmd { get; set; }
        string Platforms { get; set; }
    }
}

/*
 * A named component whose modules come as a single-pass enumerator.
 */
using System.Collections.Generic;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IComponentDescription
    {
        string Name { get; set; }
        IEnumerator<IModuleDescription> Modules { get; }
    }
}

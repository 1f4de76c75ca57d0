/*
 * A product's name, description and dependency names, plus lookup of its components by name.
 */
using System.Collections.Generic;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IProductDescription
    {
        string Name { get; set; }
        string Description { get; set; }
        IEnumerator<string> Dependencies { get; }
        IComponentDescription GetComponentDescription(string componentName);
    }
}

/*
 * Configuration root: version, description, product names and descriptions by name, and saving to
 * a path or writer.
 */
using System.Collections.Generic;
using System.IO;

namespace Obrefen.CalveLor.BackupRestore
{
    public interface IToolConfiguration
    {
        string Version { get; set; }
        string Description { get; set; }
        IEnumerable<string> ProductNames { get; }
        IProductDescription GetProductDescription(string productName);
        void Save(string path);
        void Save(StreamWriter sw);
        IList<IBackupRestoreCommand> GetCommands(string action, params string[] args);
	}
}

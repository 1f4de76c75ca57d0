using System;
using System.IO;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// A test's own folder: a product installed in inst/ (data.txt), and TEMP pointed at the folder
    /// so that BackupRestore's work area is made there.
    /// </summary>
    public abstract class ProductFolderTest : IDisposable
    {
        protected readonly string root = TestSupport.NewFolder();
        protected readonly string installDir;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds TEMP as it was before
        /// the test changed it.
        /// </summary>
        private readonly string previousTemp = Environment.GetEnvironmentVariable("TEMP");

        protected ProductFolderTest()
        {
            installDir = Path.Combine(root, "inst");
            Directory.CreateDirectory(installDir);
            File.WriteAllText(Path.Combine(installDir, "data.txt"), "precious");
            // Programs started after this inherit the changed TEMP from this process's
            // environment.
            Environment.SetEnvironmentVariable("TEMP", root);
        }

        public void Dispose()
        {
            // TEMP is restored before the folder it points at is deleted.
            Environment.SetEnvironmentVariable("TEMP", previousTemp);
            Directory.Delete(root, true);
        }
    }
}

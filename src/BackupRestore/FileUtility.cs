using System;
using System.IO;
using System.IO.Compression;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// File operations behind the configuration's copy, zip, unzip and rm commands.
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// Folder of the running BackupRestore assembly
        /// </summary>
        public static string GetExecutingDirectory()
        {
            return Path.GetDirectoryName(typeof(FileUtility).Assembly.Location);
        }

        /// <summary>
        /// Put the contents of sourceDir into a new zip file, creating the zip file's folder.
        /// </summary>
        public static void Zip(string zipFileName, string sourceDir)
        {
            // Creates the target folder first. An existing zip is deleted because
            // CreateFromDirectory throws if the file already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipFileName)));
            if (File.Exists(zipFileName))
            {
                File.Delete(zipFileName);
            }
            ZipFile.CreateFromDirectory(sourceDir, zipFileName);
        }

        /// <summary>
        /// Extract the zip file into destDir, overwriting files already there.  An entry that would
        /// land outside destDir stops the extraction.
        /// </summary>
        public static void UnZip(string zipFileName, string destDir)
        {
            // The trailing separator makes "C:\out" reject "C:\output\x". Appending a separator to
            // each path lets an entry that resolves to destDir itself pass.
            string destRoot = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipFileName))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                    if (!(path + Path.DirectorySeparatorChar).StartsWith(destRoot, StringComparison.Ordinal))
                    {
                        throw new IOException(string.Format("Zip entry {0} of {1} lies outside {2}", entry.FullName, zipFileName, destDir));
                    }
                    // An entry with an empty Name is a folder entry (its name ends in "/"), so
                    // only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
            }
        }

        /// <summary>
        /// Copy a file into the folder destDir
        /// </summary>
        public static void CopyFile(string sourceFilePath, string destDir, bool overwrite)
        {
            // The existence check is done first so that the error carries the resource message and
            // the path.
            if (!File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException(
                    string.Format(BackupRestoreFramework.ErrorMsg_CopyFailedNoSuchFile, sourceFilePath), sourceFilePath);
            }
            // The target is destDir plus the source file name. destDir must already exist.
            File.Copy(sourceFilePath, Path.Combine(destDir, Path.GetFileName(sourceFilePath)), overwrite);
        }

        /// <summary>
        /// Remove the folder and everything under it
        /// </summary>
        public static void DeleteTempFiles(string dir)
        {
            // A folder that doesn't exist is not an error. Any failure while deleting is rethrown
            // as IOException with the original exception inside.
            dir = StripQuotes(dir);
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception e)
            {
                throw new IOException(string.Format(BackupRestoreFramework.ErrorMsg_FileDeleteFailed, dir, e.Message), e);
            }
        }

        /// <summary>
        /// Drop surrounding double quotes
        /// </summary>
        public static string StripQuotes(string s)
        {
            // Both ends must be quotes: a lone "\"" or a null string comes back unchanged.
            if (s != null && s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\""))
            {
                return s.Substring(1, s.Length - 2);
            }
            return s;
        }
    }
}

/*
 * Windows Forms dialogs that ask the user where to read or write a backup zip file. Each returns
 * the chosen path, or String.Empty when the user gives up. RequestGoodBackupFileLocation checks a
 * given path and, while the path cannot be used, reopens the save dialog from
 * RequestBackupFileLocation. RequestRestoreFileLocation loops through RePromptForFileLocation
 * until a zip is picked or the user cancels.
 */
using System;
using System.Windows.Forms;
using System.IO;
using log4net;
using Obrefen.CalveLor.BackupRestore;

namespace Obrefen.CalveLor.BackupRestoreUtil
{
    public class DalneLinDialogs
    {
        static ILog log = Logging.GetLogger(typeof(DalneLinDialogs));
        /// <summary>
        /// Not successful first time saveFile request.
        /// </summary>
        /// <param name="saveFile"></param>
        /// <param name="prompt"></param>
        /// <returns></returns>
        public static bool RePromptForFileLocation(string saveFile, string prompt)
        {
            // The caption names the first check that fails, in this order: empty path, extension
            // not .zip (compared in lower case), file missing. Otherwise a generic caption names
            // the path; for example, an existing 'a.ZIP' passes all three checks and gets the
            // generic caption.
            string caption;
            if (String.IsNullOrEmpty(saveFile))
            {
                caption = "No save file selected";
            }
            else if (!Path.GetExtension(saveFile.ToLower()).Equals(".zip"))
            {
                caption = "Save File must be a zip file";
            }
            else if (!File.Exists(saveFile))
            {
                caption = "Given saveFile does not exist";
            }
            else
            {
                caption = String.Format("Problem with saveFile {0}", saveFile);
            }
            DialogResult result = MessageBox.Show(prompt, caption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
            // Returns true only when the user presses Cancel, meaning stop asking; Retry returns
            // false, so the calling loop shows its file dialog again.
            return (result == DialogResult.Cancel);
        }

        public static String RequestRestoreFileLocation(String installDir)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = DalneLin.IDS_SelectSavedBackupFile;
            openFileDialog.ShowHelp = false;
            openFileDialog.SupportMultiDottedExtensions = true;
            openFileDialog.AddExtension = true;
            openFileDialog.DefaultExt = ".zip";
            openFileDialog.Filter = DalneLin.IDS_ZipFiles;
            openFileDialog.InitialDirectory = installDir;
            openFileDialog.CheckPathExists = true;
            openFileDialog.CheckFileExists = true;
            string resultFile, prompt;
            do
            {
                // Cancelling the open dialog returns String.Empty at once. A pick that is not a
                // zip goes to the retry prompt, and cancelling that prompt ends the loop and also
                // returns String.Empty.
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    resultFile = openFileDialog.FileName;
                    if (Path.GetExtension(resultFile).ToLower().Equals(".zip")) return resultFile;
                    prompt = DalneLin.MSG_NeedExistingFile;
                }
                else
                {
                    return String.Empty;
                }
            } while (!RePromptForFileLocation(resultFile, prompt));
            return String.Empty;
        }

        public static string RequestBackupFileLocation(string installDir)
        {
            return RequestBackupFileLocation(installDir, "FFEP");
        }

        public static string RequestBackupFileLocation(string installDir, string product)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Title = DalneLin.IDS_SelectBackupLocation;
            saveFileDialog.ShowHelp = false;
            saveFileDialog.SupportMultiDottedExtensions = true;
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = ".zip";
            saveFileDialog.Filter = DalneLin.IDS_ZipFiles;
            saveFileDialog.InitialDirectory = installDir;
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.CheckFileExists = false;
            saveFileDialog.FileName = String.Empty;
            // The name is formatted in two passes. This pass fills in the product and today's date
            // as yyyyMMdd, and the escaped {{0}} survives as a {0} slot for the counter. For
            // product 'P' this gives 'ffbackup_P_<date>_{0}.zip', and count 3 then gives
            // 'ffbackup_P_<date>_3.zip'.
            string filenameFmt =
                String.Format("ffbackup_{1}_{0:yyyyMMdd}_{{0}}.zip", System.DateTime.Now, product);
            // Suggests the first numbered name from 1 to 99 that is not yet in installDir; if all
            // 99 exist, the suggested name stays empty.
            for (int count = 1; count < 100; count++)
            {
                string trialName = String.Format(filenameFmt, count);
                if (!File.Exists(Path.Combine(installDir, trialName)))
                {
                    saveFileDialog.FileName = trialName;
                    break;
                }
            }
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string result = saveFileDialog.FileName;
                // Forces a .zip extension by appending it, so 'nightly.bak' comes back as
                // 'nightly.bak.zip'.
                if (!Path.GetExtension(result).ToLower().Equals(".zip"))
                {
                    result = result + ".zip";
                }
                return result;
            }
            return String.Empty;
        }

        public static String RequestGoodBackupFileLocation(string DefaultBackupDirectory, string saveFile)
        {
            return RequestGoodBackupFileLocation(DefaultBackupDirectory, saveFile, "FFEP");
        }

        public static String RequestGoodBackupFileLocation(string DefaultBackupDirectory, string saveFile, string product)
        {
            // If user has given a reference to an existing file, use it as it is.
            if (!String.IsNullOrEmpty(saveFile))
            {
                // An existing file is kept as given, without the extension and directory checks
                // applied to new paths.
                if (File.Exists(saveFile))
                {
                    log.InfoFormat("User specified saveFile exists, so we'll use: {0}", saveFile);
                }
                else
                {
                    // Check to see if this is a viable save file location.
                    string ext = Path.GetExtension(saveFile.ToLower());
                    // GetFullPath resolves a relative path against the current directory, which is
                    // why that directory is logged inside the loop.
                    string directory = Path.GetDirectoryName(Path.GetFullPath(saveFile));
                    // Keeps asking until the path ends in .zip and its parent directory exists.
                    // Because RequestBackupFileLocation always returns a .zip name, after the
                    // first pass only a nonexistent directory can cause another round.
                    while (!ext.Equals(".zip") || !Directory.Exists(directory))
                    {
                        log.DebugFormat("Current directory = {0}", System.Environment.CurrentDirectory);
                        log.WarnFormat("saveFile {0} doesn't work for me.", saveFile);
                        saveFile = RequestBackupFileLocation(DefaultBackupDirectory, product);
                        // If the user has specified a saveFile through the interface, capture it and use it.
                        if (String.IsNullOrEmpty(saveFile))
                        {
                            log.FatalFormat("RequestSaveFileLocation returning empty file.  User cancelled?");
                            return saveFile;
                        }
                        ext = Path.GetExtension(saveFile.ToLower());
                        directory = Path.GetDirectoryName(Path.GetFullPath(saveFile));
                        log.DebugFormat("ext = {0}, dir = {1}", ext, directory);
                    }
                    log.InfoFormat("User has selected the save file {0}", saveFile);
                }
            }
            else
            {
                // An empty saveFile is returned unchanged, leaving the choice of location to the
                // caller.
                log.Info("User hasn't specified a save file - rely on DalneLin to do the right thing");
            }
            return saveFile;
        }
    }
}

// Example of DalneLinUtilities: backs up or restores a product with the library's file dialogs
// and progress window.
//   mono DalneLinExample.exe [--operation=backup|restore] [--product=P] [--saveFile=F.zip] [--installDir=D]
// Options come from the DalneLin section of DalneLinExample.exe.config; BackupRestore.exe, its
// configuration (BackupRestoreConfig.xml) and PluginActionClasses.dll sit beside this program.
using System;
using System.Collections.Generic;
using Obrefen.CalveLor.BackupRestoreUtil;

namespace Obrefen.CalveLor.BackupRestoreUtil.Example
{
    public class DalneLinExample
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = DalneLinOptionsUtils.GetToolOptions("DalneLin");
            Dictionary<string, string> settings;
            try
            {
                // Command-line arguments are combined with the configured options; an
                // ApplicationException from that step ends the program with exit code 2, apart
                // from the code 1 used when nothing is chosen or processes interfere.
                settings = DalneLinOptionsUtils.GetOperationConfiguration(args, options);
            }
            catch (ApplicationException e)
            {
                Console.WriteLine(e.Message);
                return 2;
            }
            string operation = settings["operation"];
            string product = settings["product"];
            string installDir = settings["installDir"];
            string saveFile = settings["saveFile"];

            // A restore given a saveFile uses it as it is; a backup given one still passes it
            // through RequestGoodBackupFileLocation, whose answer replaces it.
            if (operation == "restore")
            {
                if (string.IsNullOrEmpty(saveFile))
                {
                    saveFile = DalneLinDialogs.RequestRestoreFileLocation(installDir);
                }
            }
            else if (string.IsNullOrEmpty(saveFile))
            {
                saveFile = DalneLinDialogs.RequestBackupFileLocation(installDir, product);
            }
            else
            {
                saveFile = DalneLinDialogs.RequestGoodBackupFileLocation(installDir, saveFile, product);
            }
            // A null or empty file from any branch stops here, before the process check or the
            // launch.
            if (string.IsNullOrEmpty(saveFile))
            {
                Console.WriteLine("No file chosen; nothing done.");
                return 1;
            }

            // Without an interferingProcesses option the list is empty; RemoveEmptyEntries turns
            // "a,,b" into two names, "a" and "b".
            string interfering = options.ContainsKey("interferingProcesses") ? options["interferingProcesses"] : "";
            if (ProcessUtil.InterferingProcessesRunning(interfering.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))
            {
                Console.WriteLine("Stopped: interfering processes are running.");
                return 1;
            }

            // For product "P" and operation "backup" the label is "P backup".
            string label = string.Format("{0} {1}", product, operation);
            int result = ProcessUtil.LaunchCommand(product, operation, saveFile, installDir, label);
            Console.WriteLine("{0} of {1} with {2}: result {3}", operation, product, saveFile, result);
            // The program's exit code is the launched command's result.
            return result;
        }
    }
}

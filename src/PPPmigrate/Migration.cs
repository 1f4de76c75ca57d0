/*
 * Backs up and restores individual configuration and data files for several installed components,
 * with one Migration subclass per item; migrate exists on every item but only warns and reports
 * failure. The base class holds static helpers that subclasses share: console reporting that can
 * end the process, read-only registry lookups under HKEY_LOCAL_MACHINE, file copy and delete, and
 * the folder lookups that give each file's live location. A subclass's backup copies its file from
 * the live folder into the data directory it is given, and restore copies it back under the same
 * file name. One restore also starts an external program afterwards, and the network-agent item
 * hands both operations to a native library. Verbosity is process-wide static state, so warnings
 * stay silent until setVerbosity(true) has been called.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;

namespace PPPmigrate
{
    /// <summary>
    /// Base for every item: the three virtual operations take the data directory as an argument and
    /// return true only when the item's work succeeded, and the static helpers below are shared by
    /// all subclasses.
    /// </summary>
    public class Migration
    {
         
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE that both getFFAppDir and getFFInstallDir read,
        /// each under a different value name.
        /// </summary>
        private const string InstallationRegistryKey = @"SOFTWARE\Obrefen\Documents On Demand\CurrentVersion\Installation";
        /// <summary>
        /// Value name read by getFFInstallDir; getFFAppDir reads "FixedDirectory" from the same key
        /// instead.
        /// </summary>
        private const string InstallationRegistryKeyValue = "A_XDODDIR";
        /// <summary>
        /// Prefix on every message written by error, warn and info, for example "PPP Migration Tool
        /// : Problem Copying File: ...".
        /// </summary>
        private const string appNameString = "PPP Migration Tool";

        /// <summary>
        /// Static, so one setting applies to all items; it stays false until setVerbosity(true) is
        /// called, and until then warn prints nothing.
        /// </summary>
        private static Boolean verbose;
        private String directoryPath;
        protected String typeString = "Migration Base Class";

        /////////////////////////////
        // FUNCTIONS

        public static void setVerbosity(Boolean value)
        {    
            verbose = value;            
        }


        public Migration(String path)
        {
            directoryPath = path;
        }

        /// <summary>
        /// Default for items that don't override: a warning (printed only when verbose) and false,
        /// so Main reports the item as not done; migrate and restore below follow the same pattern.
        /// </summary>
        public virtual Boolean backup(String directoryPath)
        {
            Boolean retVal = false;
            warn("Backup Not Implmented");
            return retVal;
        }

        public virtual Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;
            warn("Migrate Not Implmented");
            return retVal;
        }

        public virtual Boolean restore(String directoryPath)
        {
            Boolean retVal = false;
            warn("Restore Not Implmented");
            return retVal;
        }


        /// <summary>
        /// Writes to standard error regardless of verbosity and then ends the process with exit
        /// code 1, so a call never returns and code after it on the same path runs only when the
        /// guarding condition was false.
        /// </summary>
        public static void error(String msg)
        {
            Console.Error.WriteLine(appNameString + " : " + msg);
            System.Environment.Exit(1);
        }

        /// <summary>
        /// Unlike error, the process keeps running; with verbosity off the message is dropped
        /// entirely.
        /// </summary>
        public static void warn(String msg)
        {
            if (verbose)
            {
                Console.Error.WriteLine(appNameString + " : " + msg);
            }
        }

        /// <summary>
        /// Written to standard output whatever the verbosity setting.
        /// </summary>
        public static void info(String msg)
        {
            Console.WriteLine(appNameString + " : " + msg);
        }

        /// <summary>
        /// Ends the process with exit code 0; Main calls it after the item loop whether or not
        /// individual items succeeded.
        /// </summary>
        public static void success()
        {
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Returns the label each subclass constructor assigns; Main uses it in per-item warning
        /// and error messages.
        /// </summary>
        public String type()
        {
            return typeString;
        }


        /// <summary>
        /// Reads a string value from a key under HKEY_LOCAL_MACHINE into ret and returns true only
        /// when a non-null string was found.
        /// </summary>
        public static Boolean getRegPath(String key, String valueName, ref String ret)
        {
            Boolean retVal = false;
            // OpenSubKey with one argument opens the key read-only; it gives null for a missing
            // key, in which case ret keeps whatever the caller put in it and the result is false.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(key);

            if (rk != null)
            {
                // The as cast yields null both for a missing value and for a non-string value type
                // such as a DWORD, so in those cases ret is overwritten with null and the result
                // is false.
                ret = rk.GetValue(valueName) as String;
                retVal = (ret != null);
                rk.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Treats dest as a folder and keeps the source's file name: src
        /// "C:\Windows\system32\PrinterList.xml" with dest "D:\bak" writes
        /// "D:\bak\PrinterList.xml".
        /// </summary>
        public static Boolean copyFile(String src, String dest)
        {
            Boolean retVal = false;
            try
            {
                String filename = Path.GetFileName( src );
                filename = Path.Combine(dest, filename);
                // Passing true overwrites an existing target; any exception (missing source,
                // missing target folder, access denied, null path) becomes a warning and a false
                // result.
                File.Copy(src, filename, true);
                retVal = true;
            }
            catch (Exception ex)
            {
                Migration.warn("Problem Copying File: " + ex.Message);
            }
            return retVal;
        }

        public static Boolean deleteFile(String file)
        {
            Boolean retVal = false;
            try
            {
                File.Delete(file);
                retVal = true;
            }
            catch (Exception ex)
            {
                Migration.warn("Problem Deleting File: " + ex.Message);
            }
            return retVal;
        }


        /// <summary>
        /// The &amp;&amp; short-circuits, so the source is deleted only after the copy succeeded;
        /// if the delete then fails, both files remain and the result is false.
        /// </summary>
        public static Boolean moveFile(String src, String dest)
        {
            Boolean retVal = false;
            if (copyFile(src, dest) && deleteFile(src))
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Builds %SystemRoot%\system32 and never returns a failure value: any problem ends the
        /// process through error, so callers can use the result without checks.
        /// </summary>
        public static String getSystem32Dir()
        {
            String directory = null;
            try
            {
                directory = Environment.GetEnvironmentVariable("SystemRoot");
                // If SystemRoot is unset, GetEnvironmentVariable returns null and Path.Combine
                // throws ArgumentNullException, which the catch turns into an exit.
                directory = Path.Combine(directory, "system32");
            }
            catch (System.Exception ex)
            {
                error("getSystem32Dir() Exception: " + ex.Message);
            }

            DirectoryInfo di = new DirectoryInfo(directory);
            if (!di.Exists)
            {
                error("System32 Directory (" + directory + ") Does Not Exist");
            }

            return directory;
        }

        /// <summary>
        /// Folder the stock list items use, read from the "FixedDirectory" value; it returns null
        /// on any failure instead of exiting, and registry exceptions are downgraded to warnings.
        /// </summary>
        public static String getFFAppDir()
        {
            String directory = null;
            try
            {
                if (!getRegPath(InstallationRegistryKey, "FixedDirectory", ref directory))
                {
                    directory = null;
                    warn("getFFAppDir() Could Not Get Path of CalveLor Program Files From Registry");
                }
            }
            catch (System.Exception ex)
            {
                warn("getFFAppDir() Exception: " + ex.Message);
            }

            return directory;
        }

        /// <summary>
        /// Folder the FFPMPro.exe.config and Ticket.config items use; failures give null with a
        /// warning, as in getFFAppDir.
        /// </summary>
        public static String getFFInstallDir()
        {
            String directory = null;

            try
            {
                if (!getRegPath(InstallationRegistryKey, InstallationRegistryKeyValue, ref directory))
                {
                    directory = null;
                    warn("getFFInstallDir() Could Not Get Path of CalveLor Installation From Registry");
                }
            }
            catch (System.Exception ex)
            {
                warn("getFFInstallDir() Exception: " + ex.Message);
            }

            return directory;
        }

        /// <summary>
        /// Looks up a program folder in the registry and starts PAOverride.exe from it with the
        /// "/s" argument without waiting; true means only that the process was started, not that it
        /// finished or succeeded.
        /// </summary>
        public Boolean runPAOverride()
        {
            Boolean retVal = false;
            try
            {
                String directory = "";

                // The else branch runs only after getRegPath found a string, so directory is
                // non-null there; on a missing key it keeps its initial "".
                if (!getRegPath(@"SOFTWARE\CPA_HOME", "CPAinstallLocation", ref directory))
                {
                    warn("runPAOverride() Could Not Get Path of Printer Registration Installation From Registry");
                }
                else
                {
                    String cpaExe = Path.Combine(directory, "PAOverride.exe");

                    try
                    {
                        STARTUPINFO startupInfo = new STARTUPINFO();
                        PROCESS_INFORMATION processInfo = new PROCESS_INFORMATION();
                        // The executable path is quoted in the command line so that a path with
                        // spaces stays one first token, and "/s" is the only argument; no creation
                        // flags, no handle inheritance, and a null current directory means the
                        // child starts in this process's directory.
                        retVal = CreateProcess(cpaExe, "\"" + cpaExe + "\" /s", IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startupInfo, out processInfo);
                        if (retVal)
                        {
                            // The handles CreateProcess returns belong to this process, and
                            // nothing waits on them, so they are closed at once; the child keeps
                            // running.
                            CloseHandle(processInfo.hProcess);
                            CloseHandle(processInfo.hThread);
                        }
                    }
                    catch
                    {
                        // Covers interop failures raised as exceptions; a plain false from
                        // CreateProcess throws nothing and is simply returned.
                        warn("runPAOverride() Could Not Successfully Run PAOverride.exe /s to update firestar printer visibility");
                    }
                }
            }
            catch (System.Exception ex)
            {
                warn("runPAOverride() Exception: " + ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// No CharSet is given, so strings are marshalled as ANSI and the runtime binds to the ANSI
        /// entry point of CreateProcess; the native nonzero result maps to true.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes,
           IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment,
           string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

    }


    /// <summary>
    /// Item for PAdmin.properties, which lives in the system32 folder: backup copies it into the
    /// data directory and restore copies it back.
    /// </summary>
    internal class PAdminPropertiesMigrate : Migration
    {
        public PAdminPropertiesMigrate(String path)
            : base(path)
        {
            typeString = "PAdmin.properties file";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            // getSystem32Dir exits the process if the folder can't be found, so this either copies
            // or ends the run.
            String backupFile = Migration.getSystem32Dir();
            backupFile = Path.Combine(backupFile, "PAdmin.properties");
            retVal = Migration.copyFile(backupFile, directoryPath);

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for PAdmin.properties");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String restoreFile = directoryPath;
            restoreFile = Path.Combine(restoreFile, "PAdmin.properties");
            // Source is the copy in the data directory; the existing system32 file is overwritten.
            retVal = Migration.copyFile(restoreFile, Migration.getSystem32Dir());

            return retVal;
        }
    }


    /// <summary>
    /// Item for PrinterOverride.properties in system32; its restore also starts the external
    /// override program once the file is back in place.
    /// </summary>
    public class PrinterOverrideMigrate : Migration
    {
        public PrinterOverrideMigrate(String path)
            : base(path)
        {
            typeString = "PrinterOverride.properties file";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = Migration.getSystem32Dir();
            backupFile = Path.Combine(backupFile, "PrinterOverride.properties");
            retVal = Migration.copyFile(backupFile, directoryPath);

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for PrinterOverride.properties");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String restoreFile = directoryPath;
            restoreFile = Path.Combine(restoreFile, "PrinterOverride.properties");
            retVal = Migration.copyFile(restoreFile, Migration.getSystem32Dir());
            // The program runs only after the file has been copied back, and its start result
            // replaces the copy result, so restore reports true only if both succeeded.
            if (retVal == true)
            {
                retVal = runPAOverride();
            }

            return retVal;
        }
    }

    /// <summary>
    /// Item for PrinterList.xml in system32, copied in both directions like the other system32
    /// items.
    /// </summary>
    public class PrinterListMigrate : Migration
    {
        public PrinterListMigrate(String path)
            : base(path)
        {
            typeString = "PrinterList.xml file";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = Migration.getSystem32Dir();
            backupFile = Path.Combine(backupFile, "PrinterList.xml");
            retVal = Migration.copyFile(backupFile, directoryPath);

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for PrinterList.xml");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String restoreFile = directoryPath;
            restoreFile = Path.Combine(restoreFile, "PrinterList.xml");
            retVal = Migration.copyFile(restoreFile, Migration.getSystem32Dir());

            return retVal;
        }
    }


    /// <summary>
    /// Item for FFPMPro.exe.config, whose live folder is the installation directory read from the
    /// registry.
    /// </summary>
    public class FFPMProExeConfigMigrate : Migration
    {
        public FFPMProExeConfigMigrate(String path)
            : base(path)
        {
            typeString = "FFPMPro.exe.config file";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = Migration.getFFInstallDir();
            // A failed registry lookup gives false without calling copyFile.
            if (backupFile != null)
            {
                backupFile = Path.Combine(backupFile, "FFPMPro.exe.config");
                retVal = Migration.copyFile(backupFile, directoryPath);
            }

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implemented For FFPMPro.exe.config File");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String restoreFile = directoryPath;
            restoreFile = Path.Combine(restoreFile, "FFPMPro.exe.config");
            // With no null check here, a null installation directory makes Path.Combine inside
            // copyFile throw; copyFile catches it, warns and returns false.
            retVal = Migration.copyFile(restoreFile, Migration.getFFInstallDir());

            return retVal;
        }
    }


    /// <summary>
    /// Item for xmedpr35.xmp in the "FixedDirectory" folder; Main adds it for the ppp and ep
    /// modules but never twice.
    /// </summary>
    public class StockListMigrate : Migration
    {
        public StockListMigrate(String path)
            : base(path)
        {
            typeString = "Stock List";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = Migration.getFFAppDir();
            if (backupFile != null)
            {
                backupFile = Path.Combine(backupFile, "xmedpr35.xmp");
                retVal = Migration.copyFile(backupFile, directoryPath);
            }

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for the Stock List");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = directoryPath;
            backupFile = Path.Combine(backupFile, "xmedpr35.xmp");
            // As in the other restores, a null folder from getFFAppDir ends in a warning and false
            // from copyFile.
            retVal = Migration.copyFile(backupFile, Migration.getFFAppDir());

            return retVal;
        }
    }


    /// <summary>
    /// Item for xmedpr35EZ.xmp in the same folder as the plain stock list, handled the same way.
    /// </summary>
    public class EZStockListMigrate : Migration
    {
        public EZStockListMigrate(String path)
            : base(path)
        {
            typeString = "EZ Stock List";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = Migration.getFFAppDir();
            if (backupFile != null)
            {
                backupFile = Path.Combine(backupFile, "xmedpr35EZ.xmp");
                retVal = Migration.copyFile(backupFile, directoryPath);
            }

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for the EZ Stock List");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = directoryPath;
            backupFile = Path.Combine(backupFile, "xmedpr35EZ.xmp");
            retVal = Migration.copyFile(backupFile, Migration.getFFAppDir());

            return retVal;
        }
    }


    /// <summary>
    /// Item for Ticket.config in the installation directory; backup skips a null folder, while
    /// restore relies on copyFile failing.
    /// </summary>
    public class TicketConfigMigrate : Migration
    {
        public TicketConfigMigrate(String path)
            : base(path)
        {
            typeString = "Ticket.config file";
        }


        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            String backupFile = Migration.getFFInstallDir();
            if (backupFile != null)
            {
                backupFile = Path.Combine(backupFile, "Ticket.config");
                retVal = Migration.copyFile(backupFile, directoryPath);
            }

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for Ticket.config file");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            String restoreFile = directoryPath;
            restoreFile = Path.Combine(restoreFile, "Ticket.config");
            retVal = Migration.copyFile(restoreFile, Migration.getFFInstallDir());

            return retVal;
        }
    }


    /// <summary>
    /// Item whose backup and restore are carried out by the native naadmin.dll, which is given the
    /// data directory and returns zero on success.
    /// </summary>
    internal class NetAgentMigrate : Migration
    {
        public NetAgentMigrate(String path)
            : base(path)
        {
            typeString = "Network Agent";
        }

        /// <summary>
        /// LPWStr marshals the path as a UTF-16 string; the library is loaded on first call, so a
        /// missing DLL surfaces as an exception inside the callers' try blocks.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("naadmin.dll")]
        public static extern int BackupData([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]String backupLocation);

        [System.Runtime.InteropServices.DllImport("naadmin.dll")]
        public static extern int RestoreData([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]String restoreLocation);

        public override Boolean backup(String directoryPath)
        {
            Boolean retVal = false;

            try
            {
                // Any nonzero return counts as failure; the code itself goes unreported beyond a
                // generic warning.
                if (BackupData(directoryPath) == 0)
                {
                    retVal = true;
                }
                else
                {
                    warn("Not Successful Backing Up Network Agent");
                }
            }
            catch (System.Exception ex)
            {
                warn("Not Successful Backing Up Network Agent: " + ex.Message);
            }

            return retVal;
        }

        public override Boolean migrate(String directoryPath)
        {
            Boolean retVal = false;

            Migration.warn("Migrate Not Implmented for Network Agent");

            return retVal;
        }

        public override Boolean restore(String directoryPath)
        {
            Boolean retVal = false;

            try
            {
                if (RestoreData(directoryPath) == 0)
                {
                    retVal = true;
                }
                else
                {
                    warn("Not Successful Restoring Up Network Agent");
                }
            }
            catch (System.Exception ex)
            {
                warn("Not Successful Restoring Network Agent: " + ex.Message);
            }

            return retVal;
        }
    }
}

/// <summary>
/// Filled in by CreateProcess; the field order and types mirror the Win32 structure, since C#
/// structs use sequential layout by default.
/// </summary>
public struct PROCESS_INFORMATION
{
    public IntPtr hProcess;
    public IntPtr hThread;
    public uint dwProcessId;
    public uint dwThreadId;
}

public struct SECURITY_ATTRIBUTES
{
    public int length;
    public IntPtr lpSecurityDescriptor;
    public bool bInheritHandle;
}

/// <summary>
/// Passed by reference to CreateProcess with every field at its default value; the field order
/// mirrors the Win32 structure, and its string fields marshal as ANSI pointers under the default
/// CharSet, matching the ANSI entry point.
/// </summary>
public struct STARTUPINFO
{
    public uint cb;
    public string lpReserved;
    public string lpDesktop;
    public string lpTitle;
    public uint dwX;
    public uint dwY;
    public uint dwXSize;
    public uint dwYSize;
    public uint dwXCountChars;
    public uint dwYCountChars;
    public uint dwFillAttribute;
    public uint dwFlags;
    public short wShowWindow;
    public short cbReserved2;
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
}

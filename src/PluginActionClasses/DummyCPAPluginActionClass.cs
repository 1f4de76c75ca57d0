using System;
using System.IO;
using log4net;

namespace Obrefen.CalveLor.BackupRestore.Plugins
{
    ///    <summary>
    ///    Test actions
    /// </summary>
    public class DummyCPAPluginActionClass : IBackupRestorePlugin
    {
        /// <summary>Stores a message so as to observe the log results of our action.</summary>
        public static string Msg { get; set; }

        private ILog log = Logging.GetLogger(typeof(DummyCPAPluginActionClass));

        // Plugin entry point
        public Action<IExecutionContext> GetAction(string name)
        {
            log.WarnFormat("Plugin action created for {0} in {1}", name, "DummyCPAPluginActionClass");
            // Nothing below runs until the host invokes the returned action; name appears only in
            // the log line above.
            return (ec) =>
            {
                //
                // If your action is executed, these values are written to the log
                // and then the settings for your action are enumerated.
                //
                if (ec.Settings.NoExecute)
                {
                    // Msg is static, so every instance and every run overwrites it; after a run it
                    // holds the message for the last flag seen. The flag changes only this message
                    // and log line, and the zip and copy below are still called.
                    Msg = "NoExecute flag enabled.  Will not be making any real changes";
                    log.WarnFormat(Msg);
                }
                else
                {
                    Msg = "NoExecute flag is false";
                }

                // Path.Combine throws ArgumentNullException if dataDir or installDir comes back
                // null, so the action fails here before any settings are logged or files touched.
                string dataDir = ec.Settings["dataDir"];
                string zipFileName = Path.Combine(dataDir, "fonts.zip");
                string fontDirName = Path.Combine(ec.Settings["installDir"], "fonts");
                string randomFilePath = Path.Combine(ec.Settings["installDir"], "cpa.jar");

                log.Info("Settings for DummyCPAPluginActionClass plugin:");
                log.InfoFormat("    dataDir = {0}", dataDir);
                log.InfoFormat("    zipFileName = {0}", zipFileName);
                log.InfoFormat("    fontDirName = {0}", fontDirName);
                log.InfoFormat("    randomFilePath = {0}", randomFilePath);
                log.Info("All settings:");
                foreach (string key in ec.Settings.Keys)
                {
                    log.InfoFormat("    {0} ==> {1}", key, ec.Settings[key]);
                }

                //
                // These two lines zip the fonts directory into the data directory
                // and copy a single file into the data directory.
                //
                ec.DoZip(zipFileName, fontDirName);

                ec.DoCopy(randomFilePath, dataDir);
            };
        }
    }
}

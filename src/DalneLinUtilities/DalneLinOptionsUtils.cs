/*
 * Builds the settings for a backup or restore run from two layers. GetToolOptions reads a named
 * section of the application configuration file, and GetOperationConfiguration parses the command
 * line on top of built-in defaults. Command-line values win over configuration values, which win
 * over the defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using log4net;
using System.Configuration;
using Obrefen.CalveLor.BackupRestore;
using System.Reflection;

namespace Obrefen.CalveLor.BackupRestoreUtil
{
    public class DalneLinOptionsUtils
    {
        static ILog log = Logging.GetLogger(typeof(DalneLinOptionsUtils));

        public static Dictionary<String,String> GetToolOptions(String sectionName)
        {
            try
            {
                Logging.EnterMethod(log, "GetToolOptions", sectionName);
                // If the section is missing or is not a Hashtable, options is null and the foreach
                // throws; the catch then returns an empty dictionary, as it does for any other
                // failure. Null or non-string values become String.Empty.
                Hashtable options = ConfigurationManager.GetSection(sectionName) as Hashtable;
                Dictionary<String, String> results = new Dictionary<String,String>();
                foreach (String key in options.Keys)
                {
                    string opt = options[key] as String;
                    results[key] = String.IsNullOrEmpty(opt) ? String.Empty : opt;
                }
                Logging.ExitMethod(log, sectionName);
                return results;
            }
            catch (Exception e)
            {
                log.ErrorFormat("Unable to read section {0} of the configuration file: {1}\n{2}", sectionName,
                    e.Message, e.StackTrace);
                return new Dictionary<string,string>();
            }
        }

        static public Dictionary<String, String> GetOperationConfiguration(String[] args,
            Dictionary<String, String> options)
        {
            Logging.EnterMethod(log, "GetOperationConfiguration");
            CommandLineParser cmparser = new CommandLineParser();
            Assembly runningAssembly = Assembly.GetExecutingAssembly();
            log.DebugFormat("Assembly location = {0}", runningAssembly.Location);
            cmparser.DefaultSettings = new Dictionary<String, String>() {
                { "operation", "backup" },
                { "installDir", Path.GetDirectoryName(runningAssembly.Location) },
                { "tempDir", String.Empty },
                { "configFile", String.Empty },
                { "saveFile", String.Empty },
                { "product", options.ContainsKey("product") ? options["product"] : "FFEP" }
            }; // Settings dictionary at top to batton down the options

            // The keys are copied first because DefaultSettings is changed inside the loop. Only
            // these six keys take values from options. The parser derives its valid keys from
            // them, so any other --name on the command line makes ParseCommandline throw.
            List<string> cmdKeys = new List<string>(cmparser.DefaultSettings.Keys);
            foreach (string key in cmdKeys)
            {
                if (options.ContainsKey(key))
                {
                    cmparser.DefaultSettings[key] = options[key];
                }
            }
            Dictionary<String, String> results = cmparser.ParseCommandline(true, args);
            Logging.ExitMethod(log, "GetOperationConfiguration", results["installDir"]);
            return results;
        }
    }
}

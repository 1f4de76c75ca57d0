/*
 * Wraps the merged settings in a string dictionary and adds typed properties over fixed keys. Text
 * keys read as null when absent, and flag keys read as true only for text that bool.TryParse takes
 * as true. The four settable properties write straight back into the dictionary, so later reads by
 * key see the change.
 */
using System;
using System.Collections.Generic;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// The effective program settings: a dictionary of key/value strings with typed
    /// access to the keys that BackupRestore.GetDefaultSettings defines.
    /// </summary>
    public class ConfigSettings : Dictionary<string, string>
    {
        /// <summary>
        /// Copies the entries into this dictionary with the default case-sensitive comparer, so
        /// later changes here do not reach the source dictionary.
        /// </summary>
        public ConfigSettings(Dictionary<string, string> settings)
            : base(settings)
        {
        }

        public bool WaitForConfirm { get { return GetFlag("waitForConfirm"); } }
        public bool NoExecute { get { return GetFlag("noExecute"); } }
        public bool ExecuteWithErrors { get { return GetFlag("executeWithErrors"); } }
        public bool Verbose { get { return GetFlag("verbose"); } }
        public bool Validate { get { return GetFlag("validate"); } }

        public string ConfigFile { get { return GetValue("configFile"); } }
        public string Operation { get { return GetValue("operation"); } }
        public string Setup { get { return GetValue("setup"); } }
        public string Cleanup { get { return GetValue("cleanup"); } }
        public string CleanupAfterCancel { get { return GetValue("cleanupAfterCancel"); } }
        public string MachineName { get { return GetValue("machineName"); } }
        public string InstallDir { get { return GetValue("installDir"); } }

        public string Product
        {
            get { return GetValue("product"); }
            set { this["product"] = value; }
        }

        public string SaveFile
        {
            get { return GetValue("saveFile"); }
            set { this["saveFile"] = value; }
        }

        public string TempDir
        {
            get { return GetValue("tempDir"); }
            set { this["tempDir"] = value; }
        }

        public string RootDir
        {
            get { return GetValue("rootDir"); }
            set { this["rootDir"] = value; }
        }

        /// <summary>
        /// An absent key gives null here instead of the KeyNotFoundException that the indexer would
        /// throw.
        /// </summary>
        private string GetValue(string key)
        {
            string value;
            return TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// For example "True" or " true " gives true, while "yes", "1", an absent key or a null
        /// value all give false.
        /// </summary>
        private bool GetFlag(string key)
        {
            bool flag;
            return bool.TryParse(GetValue(key), out flag) && flag;
        }
    }
}

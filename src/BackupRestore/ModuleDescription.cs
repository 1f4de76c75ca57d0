using System;
using System.Xml.Serialization;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Used to organize data from moduleManifest.xml
    /// </summary>
    public class ModuleDescription : IModuleDescription
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; it creates the object first and
        /// then sets each property from the attribute or element with the matching name.
        /// </summary>
        public ModuleDescription()
        {
        }

        /// <summary>
        /// Initializer assigns value all at once.
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="version"></param>
        /// <param name="cmd"></param>
        /// <param name="platforms"></param>
        public ModuleDescription(string actionType, string version, string cmd, string platforms)
        {
            // Values are stored as given, with no checks. A null string is left out of the XML
            // when the object is serialized.
            ActionType = actionType;
            Version = version;
            Cmd = cmd;
            Platforms = platforms;
        }

        /// <summary>
        /// Backup for Restore or Backup operation
        /// </summary>
        [XmlAttribute("action")]
        public string ActionType { get; set; }

        /// <summary>
        /// Version of the module.  Format is unspecified
        /// </summary>
        [XmlElement("version")]
        public string Version { get; set; }

        /// <summary>
        /// Command summary.  Parameters to not include file locating and log file
        /// </summary>
        [XmlElement("command")]
        public string Cmd { get; set; }

        /// <summary>
        /// list of platforms support, e.g., SWA, QWA, WASP
        /// </summary>
        [XmlElement("platforms")]
        public string Platforms { get; set; }
    }
}

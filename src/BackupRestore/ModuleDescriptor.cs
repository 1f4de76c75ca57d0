using System;
using System.Xml;
using System.Xml.Serialization;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Container for information about individual modules, as used by the stand-alone schema
    /// </summary>
    public class ModuleDescriptor
    {
        string _purpose;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public ModuleDescriptor() { }

        [XmlAttribute("purpose")]
        public string Purpose
        {
            get
            {
                // Null or empty yields "" and anything else comes back lowercased, so callers
                // compare against lowercase text. XmlSerializer reads this getter, so output is
                // lowercased and a missing purpose is written as an empty attribute.
                if (! string.IsNullOrEmpty(_purpose))
                {
                    return _purpose.ToLower();
                }
                return "";
            }
            set
            {
                _purpose = value;
            }
        }

        /// <summary>
        /// Command to execute.  Within the string is the placeholder "%s" which is used to
        /// indicate where the path will be substituted
        /// </summary>
        [XmlText]
        public string Cmd { get; set; }

        /// <summary>
        /// Program version, e.g., IOStart v5.4.0
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }
    }
}

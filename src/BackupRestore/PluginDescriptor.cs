using System;
using System.Xml.Serialization;
using log4net;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Container for the type information used by loader.  Because the plugindescriptor.xml has to
    /// be fixed up manually, *and* it has to refer to the new class, there is ample opportunity to
    /// get the name wrong.  To avoid that problem, we need to verify that the class is findable, and
    /// fail fast if it's not.
    /// </summary>
    public class PluginDescriptor
    {
        /// <summary>
        /// One logger is shared by all descriptors, so log lines from every plugin appear under
        /// this type.
        /// </summary>
        private static readonly ILog logger = Logging.GetLogger(typeof(PluginDescriptor));
        /// <summary>
        /// Created on the first GetInstance call and reused by every later GetAction call on this
        /// descriptor.
        /// </summary>
        private IBackupRestorePlugin instance;

        /// <summary>
        /// Needed by XmlSerializer, which fills Name and ClassName from the XML attributes
        /// afterwards.
        /// </summary>
        public PluginDescriptor() { }

        /// <summary>
        /// tag as defined within target in MachineJobList.xml
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Name of the class, as known to .Net (Exec::ProductName)
        /// </summary>
        [XmlAttribute("class")]
        public string ClassName { get; set; }

        /// <summary>
        /// Return an action given its name
        /// </summary>
        /// <param name="name">Name of plugin, also known as the product name, e.g., "Exec::MySolution"</param>
        /// <returns>Corresponding action</returns>
        public Action<IExecutionContext> GetAction(string name)
        {
            logger.EnterMethod("GetAction", name);
            return GetInstance().GetAction(name);
        }

        /// <summary>
        /// Get an object of our particular plugin type.
        /// </summary>
        /// <returns>Object instance</returns>
        public IBackupRestorePlugin GetInstance()
        {
            logger.EnterMethod("GetInstance");
            if (instance == null)
            {
                // Type.GetType returns null rather than throwing when the name is not found. A
                // name that is not assembly-qualified is looked up only in the calling assembly
                // and mscorlib.
                Type t = Type.GetType(ClassName);
                if (t == null)
                {
                    logger.FatalFormat("Unable to find type for {0}", ClassName);
                    throw new NullReferenceException(string.Format("Unable to find type for {0}", ClassName));
                }
                // The type must have a public parameterless constructor and implement
                // IBackupRestorePlugin. With "as", a type of any other kind gives null instead of
                // an exception.
                instance = Activator.CreateInstance(t) as IBackupRestorePlugin;
            }
            return instance;
        }

    }

}

/*
 * Holds a named component and its modules, keyed by each module's ActionType. Modules are exposed
 * as an array for XML serialization and as an enumerator. The constructors and the array setter
 * all add into one dictionary, so two modules with the same ActionType make Add throw.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;

namespace Obrefen.CalveLor.BackupRestore
{
    public class ComponentDescription : IComponentDescription
    {
        private Dictionary<string, ModuleDescription> modules;
        [XmlElement("name")]
        public string Name { get; set; }
        [XmlArray("modules")]
        [XmlArrayItem("module")]
        public ModuleDescription[] ModuleDescriptions
        {
            get
            {
                return modules.Values.ToArray();
            }
            set
            {
                // The setter appends to whatever the dictionary already holds rather than
                // replacing it, and a repeated ActionType throws ArgumentException.
                foreach (var module in value)
                {
                    this.modules.Add(module.ActionType, module);
                }
            }
        }

        public IEnumerator<IModuleDescription> Modules
        {
            get
            {
                foreach (var mod in modules.Values)
                {
                    yield return mod;
                }
            }
        }

        public ComponentDescription()
        {
            modules = new Dictionary<string, ModuleDescription>();
        }
        public ComponentDescription(string name) : this()
        {
            Name = name;
        }
        public ComponentDescription(string name, params ModuleDescription[] modules) : this(name)
        {
            foreach (var m in modules)
            {
                this.modules.Add(m.ActionType, m);
            }
        }
    }
}

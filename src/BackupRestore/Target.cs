/*
 * Describes a named target, read from XML, as a list of modules plus a comma-separated dependency
 * string, and turns those modules into executable actions. GenerateActionList keeps the modules
 * whose purpose matches the requested use. It asks the IActionFactory to build actions from each
 * module's command text. When a module names a version, it wraps that module's actions in a single
 * guard action. Target names and dependencies are handled in lower case.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using log4net;

namespace Obrefen.CalveLor.BackupRestore
{
    public class Target
    {
        /// <summary>
        /// XmlSerializer uses this constructor, so the list must exist before the Modules setter
        /// appends to it.
        /// </summary>
        public Target()
        {
            modules = new List<ModuleDescriptor>();
        }

        public Target(string name, string dependencies, params ModuleDescriptor[] modules) : this()
        {
            DisplayName = name;
            RawDependencies = dependencies;

            foreach (ModuleDescriptor md in modules)
            {
                this.modules.Add(md);
            }
        }

        public Target(string name, string dependencies, bool isInternal, params ModuleDescriptor[] modules) : this()
        {
            DisplayName = name;
            RawDependencies = dependencies;
            // Stored as the text "True" or "False" so it round-trips through the isInternal
            // attribute and parses back in IsInternal.
            this.InternalStringFlag = (isInternal ? "True" : "False");

            foreach (ModuleDescriptor md in modules)
            {
                this.modules.Add(md);
            }
        }

        [XmlAttribute("dependencies")]
        public string RawDependencies { get; set; }

        [XmlArray("modules")]
        [XmlArrayItem("module")]
        public ModuleDescriptor[] Modules
        {
            get { return modules.ToArray(); }
            // Appends to the existing list rather than replacing it, so modules already added by a
            // constructor are kept alongside the new ones.
            set
            {
                foreach (ModuleDescriptor module in value)
                {
                    modules.Add(module);
                }
            }
        }

        [XmlAttribute("isInternal")]
        public string InternalStringFlag { get; set; }

        [XmlIgnore]
        public string Name
        {
            // Lower-cased DisplayName, e.g. "WebApp" gives "webapp"; null or empty gives "". This
            // is the name passed to the action factory and written to the log.
            get
            {
                if (!string.IsNullOrEmpty(DisplayName))
                    return DisplayName.ToLower();
                else
                    return "";
            }
        }

        [XmlAttribute("name")]
        public string DisplayName { get; set; }

        [XmlIgnore]
        public bool IsInternal
        {
            // Convert.ToBoolean gives false for a null flag, e.g. when the attribute is absent,
            // and throws FormatException for text other than true or false in any case.
            get { return Convert.ToBoolean(InternalStringFlag); }
        }

        [XmlIgnore]
        public string[] Dependencies
        {
            get
            {
                // Lower-cases, then splits on commas without trimming, so "Db, Web" yields "db"
                // and " web"; null or empty gives an empty array.
                return (string.IsNullOrEmpty(RawDependencies) ? new string[0] : RawDependencies.ToLower().Split(",".ToCharArray()));
            }
        }

        /// <summary>
        /// Builds actions in module order. use must not be null. It is lower-cased but Purpose is
        /// not, and matching is a substring test, so use "Restore" matches a Purpose of
        /// "backup,restore". A module with no Purpose is included for every use.
        /// </summary>
        public IEnumerable<Action<IExecutionContext>> GenerateActionList(string topLevelTargetName, IActionFactory actionFactory, string use)
        {
            List<Action<IExecutionContext>> containingList = new List<Action<IExecutionContext>>();
            use = use.ToLower();

            foreach (ModuleDescriptor module in modules)
            {
                if (string.IsNullOrEmpty(module.Purpose) || module.Purpose.Contains(use))
                {
                    // A selected module with no command text adds no actions, only a debug log
                    // entry.
                    if (string.IsNullOrEmpty(module.Cmd))
                    {
                        logger.DebugFormat("No work found for {0}.{1}", Name ,use);
                    }
                    else
                    {
                        // The factory gets the lower-cased target name, the trimmed command text
                        // and the internal flag; one module can expand into several actions.
                        List<Action<IExecutionContext>> commandsList = actionFactory.CreateActions(Name, module.Cmd.Trim(), IsInternal);

                        if (string.IsNullOrEmpty(module.Version))
                        {
                            foreach (Action<IExecutionContext> command in commandsList)
                            {
                                containingList.Add(command);
                            }
                        }
                        else
                        {
                            // With a version set, the module's actions are not added one by one
                            // but as one guard action keyed on "Version" with the module's version
                            // as the value.
                            logger.DebugFormat("Creating guard for {0} against version ~= {1}", Name, module.Version);
                            containingList.Add(actionFactory.CreateGuardAction(Name, commandsList, "Version", module.Version));
                        }
                    }
                }
            }

            return containingList;
        }

        private static readonly ILog logger = Logging.GetLogger(typeof(Target));

        List<ModuleDescriptor> modules;
    }
}

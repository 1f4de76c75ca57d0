namespace Obrefen.CalveLor.BackupRestore
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using log4net;

    #endregion
    /// <summary>
    /// Contains all configuration settings loaded from an on-disk XML file.
    /// </summary>
    [XmlRoot("ffbackup")]
	public class BackupRestoreConfiguration 
    {
        #region Private data members

        /// <summary>
        /// Log progress with log4net
        /// </summary>
        private ILog log = Logging.GetLogger(typeof(BackupRestoreConfiguration));

        /// <summary>
        /// Collection of Targets (see class Target); maintained as a dictionary to meet
        /// the underlying serialization library's capabilities but exposed as a List.
        /// </summary>
	    protected Dictionary<string, Target> targets;

        /// <summary>
        /// Collection of plugin descriptors, keyed by plugin name. (See class Plugin.)  This
        /// is used to build a PluginFactory object during initialization.
        /// </summary>
        internal Dictionary<string, PluginDescriptor> plugins;

        #endregion
        
        #region Constructors

        /// <summary>
        /// Required default constructor to meet XmlSerializer prerequisites.
        /// </summary>
        public BackupRestoreConfiguration()
        {
            // The collections must exist before XmlSerializer calls the array setters, which add
            // into them.
            targets = new Dictionary<string, Target>();
            plugins = new Dictionary<string, PluginDescriptor>();
            // When the execPath attribute is absent, ExecPath stays empty rather than null.
            ExecPath = "";
        }
        /// <summary>
        /// Version is fixed at 1.0. A duplicate target name makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public BackupRestoreConfiguration(string description, params Target[] targets) : this()
        {
            Description = description;
            Version = "1.0";
            foreach (Target t in targets)
            {
                Logging.VerboseFormat(log, "Populating targets with {0}", t.Name);
                this.targets.Add(t.Name, t);
            }
        }

        /// <summary>
        /// Static method that reads an on-disk configuration
        /// </summary>
        /// <param name="xml">path to on-disk configuration</param>
        /// <returns>a descriptor for the configuration</returns>
        public static BackupRestoreConfiguration ReadConfiguration(string xml)
        {
            // The reader is disposed after deserialization. A missing file throws from
            // StreamReader.
            using (TextReader txtRdr = new StreamReader(xml))
            {
                return ReadConfiguration(txtRdr);
            }
        }

        /// <summary>
        /// Static method that reads a configuration from a TextReader source.
        /// </summary>
        /// <param name="tr">reader containing the configuration</param>
        /// <returns>a descriptor for the configuration</returns>
        public static BackupRestoreConfiguration ReadConfiguration(TextReader tr)
        {
            XmlSerializer xmlSer = new XmlSerializer(typeof(BackupRestoreConfiguration));
            // XmlSerializer throws InvalidOperationException for malformed XML rather than
            // returning null.
            return xmlSer.Deserialize(tr) as BackupRestoreConfiguration;
        }


        /// <summary>
        /// Save this configuration to the filesystem
        /// </summary>
        /// <param name="path">valid pathname for the on-disk destination for the configuration</param>
        public void Save(string path)
        {
            // StreamWriter overwrites any existing file at path.
            using (StreamWriter sw = new StreamWriter(path))
            {
                Save(sw);
            }
        }

        /// <summary>
        /// Save this configuration to an output stream
        /// </summary>
        /// <param name="sw">destination for the configuration</param>
        public void Save(StreamWriter sw)
        {
            XmlSerializer xmlSer = new XmlSerializer(typeof (BackupRestoreConfiguration));
            xmlSer.Serialize(sw, this);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Allow target commands to be relative to this location
        /// </summary>
        [XmlAttribute("execPath")]
        public string ExecPath { get; set; }

        /// <summary>
        /// Maintain a version number on the overall set as well as individual pieces
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// Maintain a short description for the set of targets defined here.
        /// </summary>
        [XmlElement("description")]
        public string Description { get; set; }

        /// <summary>
        /// Specify the target to use if none was given on the command line.
        /// </summary>
        [XmlAttribute("default")]
        public string DefaultTarget { get; set; }

		/// <summary>
        /// Export the target collection as a List=>[] (rather than a Dictionary<string, Target>)
        /// </summary>
        [XmlArray("targets")]
        [XmlArrayItem("target")]
        public Target[] Targets
        {
            // The order follows the dictionary's enumeration. It is the order Save writes.
            get { return targets.Values.ToArray(); }
            set
            {
                // The setter adds to the existing entries. A name already present throws
                // ArgumentException. Keys keep the name's case, while GetActions looks up
                // lowercased names.
                foreach (Target t in value)
                {
                    Logging.VerboseFormat(log, "Populating Target[] with {0}", t.Name);
                    targets.Add(t.Name, t);
                }
            }
        }


        /// <summary>
        /// Export the plugin collection as a List=>[] (rather than a Dictionary<string, Target>)
        /// </summary>
		[XmlArrayItem("plugin")]
        [XmlArray("plugins")]
        public PluginDescriptor[] Plugins
		{
            get
            {
                return plugins.Values.ToArray();
            }
            set 
            {
                // As with targets, entries are added and a duplicate plugin name throws
                // ArgumentException.
                foreach (PluginDescriptor pd in value)
                {
                    plugins.Add(pd.Name, pd);
                }
            }
		}
        #endregion

        #region Methods
        #region Adding Targets to this configuration

        /// <summary>
        /// Add the given target to the list of recognized targets.
        /// </summary>
        /// <param name="newTarget">the target to add</param>
        public void AddTarget(Target newTarget)
        {
            // A name already present throws ArgumentException.
            targets.Add(newTarget.Name, newTarget);
        }
        #endregion

        #region Computing actions from the configuration
        /// <summary>
        /// Return the sequence of steps we'll be using to accomplish the target
        /// </summary>
        /// <param name="actionFactory">polymorphic unpackager or packager</param>
        /// <param name="targetName">comma-separated names, which are the targets of "make"</param>
        /// <returns></returns>
        public List<Action<IExecutionContext>> GetActions(IActionFactory actionFactory, string targetName, string use)
        {
            Logging.EnterMethod(log, "GetActions", targetName, use);
            // Empty pieces from the split, e.g. "a,,b", are skipped by the array overload.
            var answer = GetActions(actionFactory, targetName.Split(','), use);
            Logging.ExitMethod(log, "GetActions");
            return answer;
        }

        /// <summary>
        /// Return the sequence of steps we'll be using to accomplish the target
        /// </summary>
        /// <param name="actionFactory">polymorphic unpackager or packager</param>
        /// <param name="targetNames">collection of target names, which are the targets of "make"</param>
        /// <returns></returns>
        public List<Action<IExecutionContext>> GetActions(IActionFactory actionFactory, string[] targetNames, string use)
        {
            // Depth-first ordering: a target's actions are emitted only after its dependencies
            // complete. If a depends on b and c, the list becomes [b, c, a], so b runs before c
            // and both run before a.
            List<string> pendingTargetNames = new List<string>(); // used as a worklist (stack) to track dependencies
            var answer = new List<Action<IExecutionContext>>();
            var completed = new HashSet<string>();
            var waiting = new HashSet<string>(); // targets set aside until their dependencies are done

            // Pass-along to inner, configuration-unaware layers
            actionFactory.Plugins = plugins;

            // Add standard opening notification(s)
            answer.Add(actionFactory.CreatePreambleAction());

            // Process each requested target in turn
            foreach (string initialTargetName in targetNames) 
            {
                if (String.IsNullOrEmpty(initialTargetName))
                    continue; // avoid silly answers for match the empty string

                var lowerTargetName = initialTargetName.ToLower();
                Logging.VerboseFormat(log, "Adding {0} to pending", lowerTargetName);
                pendingTargetNames.Add(lowerTargetName);

                // Loop while we have work to do managing dependencies
                while (pendingTargetNames.Count > 0) 
                {
                    string start = pendingTargetNames[0];
                    pendingTargetNames.Remove(start);

                    // Handle errors early by just adding a delegate to report the problem when executed
                    if (!targets.ContainsKey(start)) 
                    {
                        // An unknown name adds a reporting action instead of failing here.
                        answer.Add(actionFactory.NoteMissingReference(start));
                        // Marking it completed keeps dependents from revisiting the unknown name.
                        completed.Add(start);
                        continue; // Go back to top of loop; error action has been taken care of
                    }

                    // Configuration to build for this target
                    var target = targets[start];
                    bool ready = true;

                    // Add dependencies on this target prior to the target action
                    // (If we check for existence of artifacts up-front at some future date,
                    // this is where to add those assurance checks.)
                    // (Note: Because we're consing these dependencies onto the front of the list,
                    // we're processing dependencies in backwards order.)
                    foreach (string dependency in Enumerable.Reverse(target.Dependencies)) 
                    {
                        // Dependency names are compared as written, without lowercasing.
                        if (!completed.Contains(dependency)) 
                        {
                            // A dependency still waiting was set aside earlier in this expansion.
                            // A note is added, and this target may then be emitted without that
                            // dependency.
                            if (waiting.Contains(dependency)) 
                            {
                                // Circular dependency detected...signal problem but don't inflict termination.
                                answer.Add(actionFactory.NoteCircularDependency(start, dependency));

                            } 
                            else 
                            {
                                // If we'd determined that we're executable, change focus to dependency target.
                                if (ready) 
                                {
                                    // Make sure 'start' goes back on the stack to evaluate later
                                    pendingTargetNames.Insert(0, start); 
                                    // Only the first unmet dependency pushes start back, so it
                                    // appears once in the list per visit.
                                    waiting.Add(start);
                                }
                                // Focus on the dependency (ahead of any place it already has in the list)
                                // and mark that we're not ready to run the configured action
                                pendingTargetNames.Remove(dependency);
                                // Removing the dependency first avoids a duplicate entry and moves
                                // it to the front.
                                pendingTargetNames.Insert(0, dependency); 
                                ready = false; 
                            }
                        }
                    }

                    // If we're ready, record the steps to perform the current target.  (Note: If we're not
                    // ready, we've already inserted the appropriate target on the LIFO stack.)
                    if (ready) 
                    {
                        // Every target expanded here, dependencies included, receives the
                        // requested top-level name.
                        var moreActions = target.GenerateActionList(lowerTargetName, actionFactory, use);
                        foreach (Action<IExecutionContext> action in moreActions) 
                        {
                            answer.Add(action);
                        }
                        // Completed targets are skipped later, so a shared dependency is emitted
                        // only once per call.
                        completed.Add(start);
                    }
                }
            }

            // Closing notification
            answer.Add(actionFactory.NoteCompletion(string.Empty));

            // The result always begins with the preamble and ends with the completion note, so an
            // empty request still yields two actions.
            return answer;
        }
        #endregion
        #region PIE-721 - validation of a configuration file
        /// <summary>
        /// Check the configuration to determine if deeper benign problems exist.
        /// </summary>
        public bool Validate()
        {
            // Returns false only for dependencies that name no target. Unexpected purposes,
            // version attributes and missing backup or restore modules produce only warnings.
            bool success = true;

            // Extra effort to track problems of participation in build along with case insensitive expectation
            var knownTargets = new List<string>();
            foreach (string t in targets.Keys)
            {
                knownTargets.Add(t.ToLower());
            }

            foreach (string t in targets.Keys)
            {
                if (t == "help")
                    continue; // will usually self-reference to list target names

                // Internal targets are neither listed nor checked.
                if (!targets[t].IsInternal)
                {
                    log.Info(t);
                    foreach (string d in targets[t].Dependencies)
                    {
                        // This lookup is case-sensitive, against the names as written in the file.
                        if (targets.ContainsKey(d))
                        {
                            log.InfoFormat("    depends on {0}", d);
                        }
                        else
                        {
                            success = false;
                            log.FatalFormat("    ERROR: Unresolved dependency {0} (referenced by {1})", d, t);
                        }
                    }

                    bool foundBackup = false, foundRestore = false;
                    foreach (ModuleDescriptor md in targets[t].Modules)
                    {
                        if (md.Purpose == "backup")
                        {
                            foundBackup = true;
                        }
                        else if (md.Purpose == "restore")
                        {
                            foundRestore = true;
                        }
                        else if (md.Purpose == "help")
                        {
                            // A help module counts as both backup and restore.
                            foundRestore = foundBackup = true;
                        }
                        else
                        {
                            log.WarnFormat("    WARNING: module for {0}.{1} is an unexpected purpose", t, md.Purpose);
                        }
                        if (!string.IsNullOrEmpty(md.Version))
                        {
                            log.WarnFormat("    WARNING: module {0}.{1} specifies version {2}, but version guards aren't currently supported", t, md.Purpose, md.Version);
                        }
                    }

                    if (!foundBackup)
                    {
                        log.WarnFormat("    WARNING: target {0} doesn't explicitly specify a backup module", t);
                    }
                    if (!foundRestore)
                    {
                        log.WarnFormat("    WARNING: target {0} doesn't explicitly specify a restore module", t);
                    }
                }
            }
            return success;
        }
        #endregion
        #endregion
    }
}

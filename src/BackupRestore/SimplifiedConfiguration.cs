using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// An alternative to the file-based plugin.Like the file-based plugin, it is based on XML and written
    /// using C#.  Unlike the plugin, it maps well to an XML schema.
    /// </summary>
    /// <remarks>There are still some SOLID issues on how this module is put together.  The reason
    /// for this is, in the far future, we may want to allow users to populate the settings on their own --
    /// that is why the mechanism to add targets is exposed; this is unlike the plug-in, where the plugin
    /// itself invents the targets and rules used to populate them.</remarks>
    [XmlRoot("ffbackup")]
    public class SimplifiedConfiguration
    {
        /// <summary>
        /// Targets are keyed by name. A duplicate name throws ArgumentException in the constructor,
        /// the Targets setter and AddTarget.
        /// </summary>
        protected Dictionary<string, Target> targets;
        
        public SimplifiedConfiguration()
        {
            targets = new Dictionary<string, Target>();
            ExecPath = "";
        }

        public SimplifiedConfiguration(string description, params Target[] targets)
            : this()
        {
            Description = description;
            // Only this constructor sets Version. The parameterless one, used by XmlSerializer,
            // leaves it null unless the XML supplies it.
            Version = "1.0";
            foreach (Target t in targets)
            {
                this.targets.Add(t.Name, t);
            }
        }

        public static SimplifiedConfiguration ReadConfiguration(string xml)
        {
            // xml is a file path, not XML text.
            using (TextReader tr = new StreamReader(xml))
            {
                return ReadConfiguration(tr);
            }
        }

        public static SimplifiedConfiguration ReadConfiguration(TextReader tr)
        {
            XmlSerializer xs = new XmlSerializer(typeof(SimplifiedConfiguration));
            return xs.Deserialize(tr) as SimplifiedConfiguration;
        }

        public void Save(string path)
        {
            using (StreamWriter sw = new StreamWriter(path))
            {
                Save(sw);
            }
        }

        public void Save(StreamWriter sw)
        {
            XmlSerializer xs = new XmlSerializer(typeof(SimplifiedConfiguration));
            xs.Serialize(sw, this);
        }

        [XmlAttribute("execPath")]
        public string ExecPath { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlAttribute("default")]
        public string DefaultTarget { get; set; }

        [XmlArray("targets")]
        [XmlArrayItem("target")]
        public Target[] Targets
        {
            get
            {
                return targets.Values.ToArray();
            }
            set
            {
                // Adds to existing targets rather than replacing them.
                foreach(Target t in value)
                {
                    targets.Add(t.Name, t); 
                }
            }
        }

        public void AddTarget(Target newTarget)
        {
            targets.Add(newTarget.Name, newTarget);
        }

        /// <summary>
        /// Generate a list of actions that can be applied against the execution context
        /// </summary>
        /// <param name="actionFactory">Object that creates IExecutionContext actions</param>
        /// <param name="targetName"></param>
        /// <param name="use"></param>
        /// <returns></returns>
        /// <remarks>Implementation works backwards from the target to identify any dependencies
        /// that it depends on.  In effect, it runs in reverse order, and the final list is reversed
        /// at the very end.</remarks>
        public List<Action<IExecutionContext>> GetActions(IActionFactory actionFactory, 
            string targetName, string use)
        {
            // Splits on commas only, without trimming: "a, b" gives "a" and " b". Empty names are
            // skipped below.
            return GetActions(actionFactory, targetName.Split(','), use);
        }

        /// <summary>
        /// Builds actions so each target's dependencies come before it. Unknown names and cycles
        /// become note actions rather than exceptions. A completion note always ends the list, even
        /// when no names are given.
        /// </summary>
        public List<Action<IExecutionContext>> GetActions(IActionFactory actionFactory,
            string[] targetNames, string use)
        {
            List<string> unprocessed = new List<string>();
            List<Action<IExecutionContext>> actionList = new List<Action<IExecutionContext>>();
            HashSet<string> doneNames = new HashSet<string>();
            HashSet<string> waitingNames = new HashSet<string>(); // set aside until their dependencies are done

            foreach (string tn in targetNames)
            {
                if (! string.IsNullOrEmpty(tn))
                {
                    unprocessed.Add(tn);
                    // unprocessed works as a stack; the front item is handled next.
                    while (unprocessed.Count > 0)
                    {
                        string name = unprocessed[0];
                        unprocessed.Remove(name);
                            if (!targets.ContainsKey(name))
                            {
                                actionList.Add(actionFactory.NoteMissingReference(name));
                                // An unknown name counts as done, so a later reference to it does
                                // not wait on it.
                                doneNames.Add(name);
                            }
                            else
                            {
                                Target t = targets[name];
                                bool addedDependency = true;
                
                                // Dependencies are visited in reverse, and each is inserted at the
                                // front, so they end up in declared order ahead of the target.
                                // With dependencies [a, b], unprocessed becomes [a, b, name].
                                foreach (string dep in Enumerable.Reverse(t.Dependencies))
                                {
                                    if (!doneNames.Contains(dep))
                                    {
                                        if (waitingNames.Contains(dep))
                                        {
                                            // A dependency that is still waiting for its own
                                            // dependencies means a cycle. It is noted and not
                                            // queued again.
                                            actionList.Add(actionFactory.NoteCircularDependency(name, dep));
                                        }
                                        else
                                        {
                                            if (addedDependency)
                                            {
                                                // Set aside the item we're working on so we can put
                                                // it back when we're done.
                                                unprocessed.Insert(0, name);
                                                waitingNames.Add(name);
                                            }
                                            // The dependency goes first, ahead of any place it already has
                                            unprocessed.Remove(dep);
                                            unprocessed.Insert(0, dep);
                                            addedDependency = false;
                                        }
                                    }
                                }
                                // Only when every dependency is done. Otherwise the target was put
                                // back behind them and is handled again later.
                                if (addedDependency)
                                {

                                    // Every generated target receives tn, the name originally
                                    // requested, including dependencies pulled in for it.
                                    foreach (Action<IExecutionContext> a in t.GenerateActionList(tn, actionFactory, use))
                                    {
                                        actionList.Add(a);
                                    }
                                    // Targets that depend on this one no longer wait on it.
                                    doneNames.Add(name);
                                }
                            }
                    }
                }
            }
            actionList.Add(actionFactory.NoteCompletion(string.Empty));
            return actionList;
        }
    }

}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace Obrefen.CalveLor.BackupRestoreUtil
{
    /// <summary>
    /// Parses "--key=value" and "--flag" arguments over a copy of DefaultSettings. Unknown keys are
    /// rejected.
    /// </summary>
    public class CommandLineParser
    {
        /// <summary>
        /// Typically given the combination of options and a default set of options, this value is determined and cached.
        /// </summary>
        private List<String> _validKeys;

        /// <summary>
        /// This value is usually given as a default starting point
        /// </summary>
        public Dictionary<string, string> DefaultSettings { get; set; }

        /// <summary>
        /// The list of valid keys may either be given or otherwise derived from the
        /// supplied default settings.
        /// </summary>
        public List<string> ValidKeys {
            get
            {
                // The key list is derived from DefaultSettings only once. Keys added to
                // DefaultSettings later are not seen unless ValidKeys is set again. The getter
                // returns a copy, so callers cannot change the cached list.
                if (_validKeys == null && DefaultSettings != null)
                {
                    _validKeys = DefaultSettings.Keys.ToList();
                }
                return _validKeys.ToList();
            }
            set
            {
                _validKeys = value.ToList();
            }
        }

        /// <summary>
        /// Default constructor should allow the DefaultSettings to be used and will
        /// help determine the valid keys
        /// </summary>
        public CommandLineParser() { }

        /// <summary>
        /// Before determining what values to use, determine if the keys are valid.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool IsValidKey(string key)
        {
            return this.ValidKeys.Contains(key);
        }

        /// <summary>
        /// This version of the overloaded method allows flags to be true or false.
        /// </summary>
        /// <param name="removeNullValues">If this value is true, null values will be removed from the results</param>
        /// <param name="args">required.</param>
        /// <returns></returns>
        public Dictionary<string, string> ParseCommandline(bool removeNullValues, params string[] args)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            // DefaultSettings must be set before parsing. The defaults are copied, so parsing
            // never alters them.
            foreach (string key in DefaultSettings.Keys)
            {
                results[key] = DefaultSettings[key];
            }
            if (args == null || args.Length == 0)
            {
                return results;
            }
            // \w+ allows only letters, digits and underscore in a key. The value may be empty:
            // "--saveFile=" stores "". An argument matching neither pattern is skipped without a
            // message.
            Regex argPattern = new Regex(@"^--(\w+)=(.*)$", RegexOptions.Compiled);
            Regex flagPattern = new Regex(@"^--(\w+)$", RegexOptions.Compiled);

            Match m;
            StringWriter messages = new StringWriter();
            foreach (string s in args)
            {
                m = argPattern.Match(s);
                if (m.Success)
                {
                    string key = m.Groups[1].Value;
                    string val = m.Groups[2].Value;
                    // Unknown keys are collected rather than thrown one by one, so the single
                    // exception lists all of them.
                    if (!IsValidKey(key))
                    {
                        messages.WriteLine(DalneLin.WARN_UnknownArgument, key, val);
                    }
                    else
                    {
                        // When a key repeats, the last occurrence wins.
                        results[key] = val;
                    }
                }
                else
                {
                    m = flagPattern.Match(s);
                    if (m.Success)
                    {
                        string key = m.Groups[1].Value;
                        if (!IsValidKey(key))
                        {
                            messages.WriteLine(DalneLin.WARN_UnknownFlag, key);
                        }
                        else
                        {
                            // A bare flag stores the text "True".
                            results[key] = Convert.ToString(true);
                        }
                    }
                }
            } // Loop through all the command line switches
            string errorMessages = messages.ToString();
            if (!String.IsNullOrEmpty(errorMessages))
            {
                // This is thrown only after every argument has been examined, and no partial
                // result is returned.
                throw new ApplicationException(errorMessages);
            }
            if (removeNullValues)
            {
                // The keys are copied to a list because removing entries while enumerating Keys
                // throws InvalidOperationException.
                foreach (string key in results.Keys.ToList())
                {
                    if (results[key] == null)
                    {
                        results.Remove(key);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// This version of the overloaded method allows flags to be true or false.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public Dictionary<string, string> ParseCommandline(params string[] args)
        {
            return this.ParseCommandline(false, args);
        }
    }
}

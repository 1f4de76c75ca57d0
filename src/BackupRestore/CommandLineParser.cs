/*
 * Turns command-line arguments of the forms --key=value and --key into a settings dictionary that
 * starts as a copy of DefaultSettings. ValidKeys falls back to the default keys when it was never
 * set, and it decides which keys are accepted. ParseCommandline checks each argument through
 * IsValidKey and collects every unknown-key message before failing, so DefaultSettings must be
 * assigned before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using log4net;

namespace Obrefen.CalveLor.BackupRestore
{
	public class CommandLineParser
	{
		private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		private List<string> _validKeys;
		/// <summary>
		/// Source of the format strings used for the unknown-argument and unknown-flag messages.
		/// </summary>
		private FrameworkResources res = new FrameworkResources();

		public CommandLineParser()
		{
			
		}

		public Dictionary<string, string> DefaultSettings { get; set; }
		/// <summary>
		/// Getter and setter both work with copies, so changing a returned list does not change the
		/// accepted keys. The list is taken from DefaultSettings only on the first read and is not
		/// refreshed if DefaultSettings changes later.
		/// </summary>
		public List<string> ValidKeys
		{
			get
			{
				if (_validKeys == null && DefaultSettings != null)
				{
					_validKeys = DefaultSettings.Keys.ToList();
				}
				return _validKeys.ToList();
			}
			set { _validKeys = value.ToList(); }
		}
		public bool IsValidKey(string key)
		{
			return ValidKeys.Contains(key);
		}

		public Dictionary<string,string> ParseCommandline(bool removeNullValues, params string[] args)
		{
			// Start from a copy of the defaults so parsed values override them without changing
			// DefaultSettings itself.
			var settings = new Dictionary<string, string>();
			foreach (var item in DefaultSettings.Keys)
			{
				settings[item] = DefaultSettings[item];
			}

            // Group 2 may be empty, so --saveFile= sets the key to an empty string; flagPattern
            // catches names given without an equals sign.
            Regex argPattern = new Regex(@"^--(\w+)=(.*)$", RegexOptions.Compiled);
            Regex flagPattern = new Regex(@"^--(\w+)$", RegexOptions.Compiled);
            var errors = new StringWriter();

            #region Sanitize_QuotedArgs
            // Get rid of those pesky trailing slashes
            // Basically, if a argument is quoted, and contains a trailing
            // slash, args[] will contain an additional quote at the end of
            // the string.
            // (e.g. "foo" will become "foo\""
            for ( int i=0; i<args.Length; i++ ) {
                // If it ends in a single quote, then
                // remove the quote
                if ( args[i].EndsWith("\"") ) {
                    // For example, --saveFile=C:\out\" becomes --saveFile=C:\out\; the caller's
                    // args array is changed in place.
                    args[i]=args[i].Substring(0,args[i].Length-1);
                }
            }
            #endregion

            // Arguments matching neither pattern are skipped without error, and a key given twice
            // keeps its last value.
            foreach (var arg in args)
            {
                Match m = argPattern.Match(arg);
				if (m.Success)
				{
					string key = m.Groups[1].Value;
					string value = m.Groups[2].Value;
					if (!IsValidKey(key))
					{
						log.DebugFormat(res.ErrorMsg_UnknownCLIArgument, key, value);
						errors.WriteLine(res.ErrorMsg_UnknownCLIArgument, key, value);
                        // An unknown key does not stop the loop, so one exception can report every
                        // unknown argument at once.
                        continue; 
					}
					settings[key] = value;
				}
                else
                {
                    m = flagPattern.Match(arg);
                    if (m.Success)
                    {
                        string key = m.Groups[1].Value;
                        if (!IsValidKey(key))
                        {
                            log.DebugFormat(res.ErrorMsg_UnknownCLIFlag, key);
                            errors.WriteLine(res.ErrorMsg_UnknownCLIFlag, key);
                            continue;
                        }
                        // A bare flag stores the string "True".
                        settings[key] = Convert.ToString( true );
                    }
                }
			}
            string strerrors = errors.ToString();
            // The exception message is all collected error lines joined together, one per unknown
            // argument or flag.
            if (!string.IsNullOrEmpty(strerrors))
            {
                log.Info("Command parse errors detected.  ApplicationException being thrown");
                log.FatalFormat("\n{0}", strerrors);
                throw new ApplicationException(strerrors);
            }

            if (removeNullValues)
            {
                // Keys are copied first because removing entries while enumerating the
                // dictionary's Keys throws. Parsed values are never null, so only null defaults
                // are dropped.
                foreach (var key in settings.Keys.ToList())
                {
                    if (settings[key] == null)
                    {
                        settings.Remove(key);
                    }
                }
            }
			return settings;
		}

		/// <summary>
		/// Same parse, but null default values are kept.
		/// </summary>
		public Dictionary<string, string> ParseCommandline(params string[] args)
		{
			return ParseCommandline(false, args);
		}
	}
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Xml;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Util;
using System.Xml.Serialization;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Provides standard patterns and conveniences for using log4net with the Snapshot-to-Go
    /// product.  
    /// </summary>
    public static class Logging
    {
        private static bool inventoryLoggerIsConfigured = false;
        private static bool? verboseTripped;

        /// <summary>
        /// Calls to this method are removed from non-DEBUG builds. Everything is logged at Fatal so
        /// that it shows whatever the threshold is.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void InspectConfig(ILog log)
        {
            var rep = LogManager.GetRepository();
            PropertiesDictionary pd = rep.Properties;
            
            log.FatalFormat("Properties for repository {0}", rep.Name);
            foreach (var key in pd.GetKeys())
            {
                string m = string.Format("    {0} = {1}", key, pd[key]);
                log.Fatal(m);
            }
            log.FatalFormat("Threshold = {0}", rep.Threshold.ToString());

            log.FatalFormat("Appenders for repository {0}", rep.Name);
            foreach (var a in rep.GetAppenders())
            {
                log.FatalFormat("    name = {0}", a.Name);
                if (a is FileAppender)
                {
                    var fileAppender = a as FileAppender;
                    log.FatalFormat("    fa.File = {0}", fileAppender.File);
                }
                else
                {
                    log.FatalFormat("    type = {0}", a.GetType().FullName);
                }
            }
            log.FatalFormat("Loggers");
            foreach (var l in rep.GetCurrentLoggers())
            {
                log.FatalFormat("   Name: {0}", l.Name);
                foreach (var lev in rep.LevelMap.AllLevels)
                {
                    // Lists the levels each logger has turned off, not the ones it has on.
                    if (! l.IsEnabledFor(lev))
                    {
                        log.FatalFormat("      {0}", lev.DisplayName);
                    }
                }
            }

            log.FatalFormat("===================");

        }

        /// <summary>
        /// Establish configuration that writes the inventory trail to a file.
        /// This version uses a default location for the file and is meant to be called
        /// by modules that are part of the interactive backup/restore process.
        /// </summary>
        public static void Configure()
        {
            // Once any Configure call has succeeded, the default "Logs" folder, relative to the
            // current directory, is never applied.
            if (inventoryLoggerIsConfigured)
            {
                return;
            }

            Configure("Logs");
        }

        /// <summary>
        /// Establish configuration data needed by the Inventory logger.  This should always be
        /// executed when entering the plugin to a new run.
        /// </summary>
        /// <param name="logDir">Directory where the log file will be written</param>
        public static void Configure(string logDir)
        {
            var rep = LogManager.GetRepository();

            // The static flag allows only one configuration per process, so a later call with
            // another folder is ignored.
            if (inventoryLoggerIsConfigured)
            {
                return;
            }
            // appendToFile false rewrites Inventory.log on every run. MinimalLock opens the file
            // only for each write, so it can be read while logging continues. additivity false
            // keeps inventory lines out of the root appenders. The "%message%n" pattern keeps each
            // line exactly as GetInventorySettings parses it.
            string xml = string.Format(@"
    <log4net>
        <appender name=""inventoryAppender"" type=""log4net.Appender.FileAppender"">
            <threshold value=""DEBUG"" />
            <file value=""{0}/Inventory.log"" />
            <lockingModel type=""log4net.Appender.FileAppender+MinimalLock"" />
            <appendToFile value=""false"" />
            <layout type=""log4net.Layout.PatternLayout"">
                <conversionPattern value=""%message%n"" />
            </layout>
        </appender>
        <logger name=""Inventory"" additivity=""false"">
            <appender-ref ref=""inventoryAppender"" />
        </logger>
    </log4net>
", logDir);

            XmlDocument logCfg = new XmlDocument();
            logCfg.LoadXml(xml);
            log4net.Config.XmlConfigurator.Configure(rep, logCfg["log4net"]);

            inventoryLoggerIsConfigured = true;
        }

        /// <summary>
        /// Returns the folder of the first FileAppender found, or an empty string if there is none.
        /// </summary>
        public static string GetInventoryLogDir()
        {
            var rep = LogManager.GetRepository();

            string logDir = string.Empty;
            foreach (var a in rep.GetAppenders())
            {
                if (a is FileAppender)
                {
                    var fileAppender = a as FileAppender;
                    logDir = Path.GetDirectoryName(fileAppender.File);
                    break;
                }
            }
            return logDir;
        }

        /// <summary>
        /// Convenience routine to minimize library dependencies, which also saves hoop jumping
        /// when wiring up Unit Tests.
        /// </summary>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ILog GetLogger(string logger)
        {
            // Configuring first ensures the Inventory logger has its appender before any class
            // obtains a logger.
            Configure();
            return LogManager.GetLogger(logger);
        }

        /// <summary>
        /// Convenience routine to minimize library dependencies, which also saves hoop jumping
        /// when wiring up Unit Tests.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static ILog GetLogger(Type t)
        {
            Configure();
            return LogManager.GetLogger(t);
        }

        public static void DebugFormatDictionary(this ILog logger, string heading, 
            Dictionary<string, string> d)
        {
            if (! logger.IsDebugEnabled)
            {
                return;
            }
            logger.Debug(heading);
            foreach (var key in d.Keys)
            {
                string str = string.Format("   {0:-20} = {1}", key, d[key]);
                logger.Debug(str);
            }
        }

        /// <summary>
        /// Logs at Info despite the method's purpose. Every argument must be non-null, because Join
        /// calls ToString on each one.
        /// </summary>
        public static void EnterMethod(this ILog logger, string methodName, params object[] args)
        {
            if (! logger.IsInfoEnabled)
            {
                return;
            }
            logger.InfoFormat("{0}({1})", methodName, ", ".Join(args));
        }

        public static void ExitMethod(this ILog logger, string methodName, object result)
        {
            if (! logger.IsDebugEnabled)
            {
                return;
            }
            logger.DebugFormat("{0} returning {1}", methodName, 
                (result == null) ? "NULL" : result.ToString());
        }

        public static void ExitMethod(this ILog logger, string methodName)
        {
            if (! logger.IsDebugEnabled)
            {
                return;
            }
            logger.DebugFormat("{0}", methodName);
        }

        public static void VerboseFormat(this ILog log, string format, params object[] args)
        {
            // The "Init" section is read once and cached. A missing section, or an unreadable
            // "verbose" value, counts as false for the rest of the run.
            if (! verboseTripped.HasValue)
            {
                try
                {
                    Hashtable ht = ConfigurationManager.GetSection("Init") as Hashtable;
                    verboseTripped = Convert.ToBoolean(ht["verbose"]);
                }
                catch (Exception)
                {
                    verboseTripped = false;
                }
            }
            if (verboseTripped.Value)
            {
                // Output also requires Debug to be enabled on this logger.
                log.DebugFormat(format, args);
            }
        }

        /// <summary>
        /// Convenience method for what is cumbersome with the System.String.Join method
        /// </summary>
        /// <param name="args">List of as objects that will be converted with a ToString</param>
        /// <returns>String that concatenates the listed items, with the parent string inserted in between
        /// each pair.</returns>
        public static string Join(this string separator, params object[] args)
        {
            // ", ".Join(args) binds to this extension, since string.Join cannot be called on an
            // instance.
            List<string> ss = new List<string>();
            Array.ForEach(args, o => ss.Add(o.ToString()));
            return String.Join(separator, ss.ToArray());
        }

        /// <summary>
        /// Convenience method for what is cumbersome with string.Format
        /// </summary>
        /// <param name="args">List of as objects that will be converted with a ToString</param>
        /// <returns>String that concatenates the listed items, with the parent string inserted in between
        /// each pair.</returns>
        public static string FormatWith(this string text, params object[] values)
        {
            return string.Format(text, values);
        }

        /// <summary>
        /// Use to trivialize some foreach scenarios... 
        /// </summary>
        /// <typeparam name="T">Type of list item</typeparam>
        /// <param name="enumerable">List Item (e.g., list, IEnumerable&lt;T&gt;</param>
        /// <param name="action">function defined inline that will be applied</param>
        public static void Apply<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var item in enumerable)
            {
                action(item);
            }
        }

        /// <summary>
        /// Convert.ChangeType throws when no conversion exists, or when the text doesn't parse, as
        /// with "abc".To&lt;int&gt;().
        /// </summary>
        public static T To<T>(this System.IConvertible obj)
        {
            return (T)Convert.ChangeType(obj, typeof(T));
        }

        public static U GetWithDefault<T,U>(this Dictionary<T,U> dict, T key, U defaultValue)
        {
            if (! dict.ContainsKey(key))
            {
                return defaultValue;
            }
            return dict[key];
        }

        /// <summary>
        /// Converts a list of items into a single item by applying an operator to each element.
        /// For example: Present a list of numbers (perhaps using a generator) and return their sum, with
        /// the following call:
        ///   listOfNums.Yield((x, y) => x + y, 0)
        /// </summary>
        /// <typeparam name="V">Iteratable item</typeparam>
        /// <param name="enumerable">Anything that is enumerable, including result of a yield return </param>
        /// <param name="f">Binary function to apply to each element</param>
        /// <param name="init">Initial value of the function</param>
        /// <returns>Result of the operation</returns>
        public static V Yield<V>(this IEnumerable<V> enumerable, Func<V,V,V> f, V init)
        {
            V result = init;
            foreach (var v in enumerable)
            {
                result = f(result, v);
            }
            return result;
        }

        /// <summary>
        /// Apply a map to an enumerable, resulting in a new list with the same size as the original enumerable
        /// </summary>
        /// <typeparam name="V"></typeparam>
        /// <param name="enumerable"></param>
        /// <param name="f"></param>
        /// <returns></returns>
        public static List<V> Map<V>(this IEnumerable<V> enumerable, Func<V,V> f)
        {
            var r = new List<V>();
            foreach (var v in enumerable)
            {
                r.Add(f(v));
            }
            return r;
        }

        /// <summary>
        /// Equivalent to Python's sequence syntax.  Given a string, returns "a half open interval" based on start and end
        /// offsets. 
        /// </summary>
        /// <param name="s">Input string from which to extract a substring</param>
        /// <param name="start">Starting offset (zero-based)</param>
        /// <param name="end">One beyond the ending offset (i.e., first character not to include)</param>
        /// <returns></returns>
        public static string Slice(this string s, int start, int end)
        {
            // start may equal the length, which gives an empty string. An end beyond the length is
            // clamped, so "abcdef".Slice(2, 10) returns "cdef".
            if (start < 0 || start > s.Length || start > end)
            {
                throw new ArgumentException(string.Format("Slice error: start = {0}; end = {1}; length = {2}",start, end, s.Length));
            }
            end = Math.Min(end, s.Length);
            return s.Substring(start, end - start);
        }

    }

}

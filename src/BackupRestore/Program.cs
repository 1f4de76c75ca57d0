/*
 * Console entry point that sets up log4net, builds the run settings from the defaults plus the
 * command line, and then runs the inherited Initialize step and, unless validating, Execute.
 * Exceptions are caught, with an optional pause for a key press, and the process exits with the
 * inherited returnCode.
 */
using System;
using System.IO;
using log4net;

namespace Obrefen.CalveLor.BackupRestore
{
// Disable warning about "never issued"
#pragma warning disable 0067  

    class Program
		: BackupRestore
	{
        protected Program() : base()
		{}

		/// <summary>
		/// Defaults from GetDefaultSettings are overridden by the parsed arguments and wrapped in
		/// ConfigSettings; an unknown argument makes ParseCommandline throw out of this method.
		/// </summary>
		protected void GetSettings(string[] args)
		{
            log.DebugFormat("There are {0} args passed in.  The args are below, enclosed in <...>:",args.Length);
            foreach ( string arg in args ) {
                log.DebugFormat("   <{0}>",arg);
            }
			var parser = new CommandLineParser();
			parser.DefaultSettings = GetDefaultSettings();
            Logging.DebugFormatDictionary(log, "Default settings:", parser.DefaultSettings);
			actualSettings = new ConfigSettings(parser.ParseCommandline(args));
            if (actualSettings == null)
            {
                return;
            }
			log.Debug("Actual Settings:");
			foreach(var key in actualSettings.Keys)
			{
				log.DebugFormat("    {0} = <{1}>", key, actualSettings[key]);
			}
            string saveFile = actualSettings["saveFile"];
            // A relative saveFile is resolved against the current working directory, e.g.
            // backup.dat run from C:\work becomes C:\work\backup.dat.
            if ( !string.IsNullOrEmpty(saveFile) && !Path.IsPathRooted(saveFile) ) {
                actualSettings["saveFile"] = Path.GetFullPath(saveFile);
                log.InfoFormat("Unrooted saveFile: {0}.  FullPath: {1}",
                    saveFile,
                    actualSettings["saveFile"]);
            }
         }

		#region Main
		[STAThread]
		public static void Main(string[] args)
		{
            // Logging is configured before anything else so every later log call uses the XML
            // configuration.
            log4net.Config.XmlConfigurator.Configure();
        
			var program = new Program();
            program.monitor = null;
			program.stdOut = Console.Out;
			try
			{
                program.GetSettings(args);
                program.Initialize();
                // A validation run ends with Initialize's own result
                if (!program.actualSettings.Validate)
                {
				    program.Execute();
                }
			}
			catch (Exception)
			{
                // Any exception ends the run here; WaitForConfirm keeps the console open until a
                // key is pressed.
                if (program.actualSettings != null)
                {
                    if (program.actualSettings.WaitForConfirm)
                    {
                        Console.ReadKey();
                    }
                }
			}
			// The exit code comes from returnCode, so the calling process gets a result even after
			// a caught exception.
			Environment.Exit(program.returnCode);
		}
		#endregion // Main
	}
}

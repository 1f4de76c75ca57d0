/*
 * Command-line entry point: parses --key=value arguments, builds the item list from the module
 * name, then runs backup, migrate or restore on each item in list order with the same data
 * directory. Invalid input ends the process with exit code 1 through Migration.error, while
 * failures of single items only warn (visible with --verbose), and the run still ends with exit
 * code 0 through Migration.success.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PPPmigrate
{
    class Program
    {
        /// <summary>
        /// UNDEFINED remains when no --action argument is given, and Main's switch then ends the
        /// run as an error.
        /// </summary>
        private enum ACTION_TYPE
        {
            ACTION_TYPE_UNDEFINED = 0,
            ACTION_TYPE_BACKUP,
            ACTION_TYPE_MIGRATE,
            ACTION_TYPE_RESTORE,
        }

        /// <summary>
        /// Clears every output first, ignores arguments it doesn't recognise, and lets a repeated
        /// key overwrite the earlier value; bad input never returns false here because each check
        /// exits through Migration.error.
        /// </summary>
        private static Boolean parseCMDLine(ref String[] args, ref String productName, ref String moduleName, ref ACTION_TYPE action, ref String directoryPath)
        {
            Boolean retVal = true;

            productName = null;
            moduleName = null;
            directoryPath = null;
            action = ACTION_TYPE.ACTION_TYPE_UNDEFINED;

            for (int index = 0; index < args.Length; index++)
            {
                String arg = args[index].Trim();
                // Splitting on every '=' means a value containing '=' yields more than two parts
                // and fails the Length == 2 test: "--dataDir=D:\a=b" gives three parts, so dataDir
                // stays unset.
                String[] splitString = arg.Split(new Char[] { '=' });
                if (splitString != null)
                {
                    // Checked before the length test, so both "--verbose" and "--verbose=x" turn
                    // warnings on; all key and action comparisons are ordinal and case-sensitive.
                    if (splitString[0].Equals("--verbose"))
                    {
                        Migration.setVerbosity(true);
                    }

                    if (splitString.Length == 2)
                    {
                        if (splitString[0].Equals("--productName"))
                        {
                            productName = splitString[1];
                        }
                        if (splitString[0].Equals("--moduleName"))
                        {
                            moduleName = splitString[1];
                        }
                        if (splitString[0].Equals("--dataDir"))
                        {
                            directoryPath = splitString[1];
                        }
                        if (splitString[0].Equals("--action"))
                        {
                            if (splitString[1].Equals("backup"))
                            {
                                action = ACTION_TYPE.ACTION_TYPE_BACKUP;
                            }
                            else if (splitString[1].Equals("migrate"))
                            {
                                action = ACTION_TYPE.ACTION_TYPE_MIGRATE;
                            }
                            else if (splitString[1].Equals("restore"))
                            {
                                action = ACTION_TYPE.ACTION_TYPE_RESTORE;
                            }
                            else
                            {
                                // Exits at once, so arguments after an unknown action are never
                                // read.
                                Migration.error("Unknown Action Type Specified: " + splitString[1]);
                            }
                        }
                    }
                }
            }

            // VALIDATE THE directoryPath EXISTS
            if ((directoryPath != null) && (!directoryPath.Equals("")))
            {
                // The data directory must already exist because copyFile writes into it without
                // creating it; a missing, empty or non-existent value ends the run before any item
                // is touched.
                DirectoryInfo di = new DirectoryInfo(directoryPath);
                if (!di.Exists)
                {
                    Migration.error("--dataDir Specified Does Not Exist");
                }
            }
            else
            {
                Migration.error("Invalid Or No --dataDir Specified");
            }

            return retVal;
        }

        static void Main(string[] args)
        {
            List<Migration> migrations = new List<Migration>();

            String  productName         = null;
            String  moduleName          = null;
            ACTION_TYPE action          = ACTION_TYPE.ACTION_TYPE_UNDEFINED;
            String  directoryPath       = null;

            if (!parseCMDLine(ref args, ref productName, ref moduleName, ref action, ref directoryPath))
            {
                Migration.error("Error parsing command line");
            }

            //
            // NEED TO BUILD UP THE LIST OF CLASSES TO OPERATE ON
            //

            if ((moduleName == null) || (moduleName.Equals("")) || (moduleName.Equals("cpa")))
            {
                // Each module group is added when no module name was given or when the name
                // matches exactly ("cpa", "ppp", "ep", "netagent"); the list order is the
                // processing order.
                migrations.Add(new PPPmigrate.PAdminPropertiesMigrate(directoryPath));
                migrations.Add(new PPPmigrate.PrinterListMigrate(directoryPath));
                migrations.Add(new PPPmigrate.PrinterOverrideMigrate(directoryPath));
            }

            if ((moduleName == null) || (moduleName.Equals("")) || (moduleName.Equals("ppp")))
            {
                migrations.Add(new PPPmigrate.FFPMProExeConfigMigrate(directoryPath));
                migrations.Add(new PPPmigrate.StockListMigrate(directoryPath));
                migrations.Add(new PPPmigrate.TicketConfigMigrate(directoryPath));
            }

            if ((moduleName == null) || (moduleName.Equals("")) || (moduleName.Equals("ep")))
            {
                // ppp backs up the same Stock List: once is enough when both are selected
                if (!migrations.Exists(m => m is PPPmigrate.StockListMigrate))
                {
                    // With no module name, the ppp group has already added StockListMigrate, so
                    // only EZStockListMigrate is added here; with "--moduleName=ep" alone the list
                    // becomes StockListMigrate then EZStockListMigrate.
                    migrations.Add(new PPPmigrate.StockListMigrate(directoryPath));
                }
                migrations.Add(new PPPmigrate.EZStockListMigrate(directoryPath));
            }

            if ((moduleName == null) || (moduleName.Equals("")) || (moduleName.Equals("netagent")))
            {
                migrations.Add(new PPPmigrate.NetAgentMigrate(directoryPath));
            }

            if (migrations.Count == 0)
            {
                // A name matching none of the four groups leaves the list empty, and the run ends
                // with exit code 1.
                Migration.error("Unknown Module Name Specified: " + moduleName);
            }

            // PROCESS EACH OF THE MIGRATE/BACKUP/RESTORE'S SEPARATETLY
            for (int index = 0; index < migrations.Count; index++)
            {
                Migration migrateObject = migrations[index];
                // Every item gets the same action; an undefined action reaches the default branch
                // on the first item and exits before any work is done.
                switch (action)
                {
                    case ACTION_TYPE.ACTION_TYPE_BACKUP:
                        // A failed item only produces a warning, and the loop continues with the
                        // next item.
                        if (!migrateObject.backup(directoryPath))
                        {
                            Migration.warn(migrateObject.type() + " Not Backed Up");
                        }
                        break;
                    case ACTION_TYPE.ACTION_TYPE_MIGRATE:
                        if (!migrations[index].migrate(directoryPath))
                        {
                            Migration.warn(migrateObject.type() + " Not Migrated");
                        }
                        break;
                    case ACTION_TYPE.ACTION_TYPE_RESTORE:
                        if (!migrations[index].restore(directoryPath))
                        {
                            Migration.warn(migrateObject.type() + " Not Restored");
                        }
                        break;
                    default:
                        Migration.error("Invalid Action Requested For " + migrateObject.type());
                        break;
                }
            }
            // Reached after all items have been tried, giving exit code 0 even when some of them
            // reported failure.
            Migration.success();
        }
    }
}

/*
 * Gives the BackupRestoreFramework strings as instance properties, so code can take its messages
 * from an object rather than from the static class. Every getter forwards on each read and caches
 * nothing. Only FinalSettingsTitle does more, filling a format with fixed words.
 */
namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Source of the user-visible strings; today the BackupRestoreFramework resources,
    /// eventually replaceable with one from another assembly.
    /// </summary>
    public class FrameworkResources
    {
        /// <summary>
        /// The ErrorMsg_ texts are passed through unformatted. Where one carries placeholders, the
        /// caller supplies the arguments, as FileUtility does with string.Format when it reads such
        /// texts from BackupRestoreFramework directly.
        /// </summary>
        public string ErrorMsg_AbortingWithAdvice { get { return BackupRestoreFramework.ErrorMsg_AbortingWithAdvice; } }
        public string ErrorMsg_CircularDependency { get { return BackupRestoreFramework.ErrorMsg_CircularDependency; } }
        public string ErrorMsg_ConfigNotFound { get { return BackupRestoreFramework.ErrorMsg_ConfigNotFound; } }
        public string ErrorMsg_ExternalCommandFailed { get { return BackupRestoreFramework.ErrorMsg_ExternalCommandFailed; } }
        public string ErrorMsg_ExternalCommandTimedOut { get { return BackupRestoreFramework.ErrorMsg_ExternalCommandTimedOut; } }
        public string ErrorMsg_IgnoringError { get { return BackupRestoreFramework.ErrorMsg_IgnoringError; } }
        public string ErrorMsg_InvalidReference { get { return BackupRestoreFramework.ErrorMsg_InvalidReference; } }
        public string ErrorMsg_InvalidRequest { get { return BackupRestoreFramework.ErrorMsg_InvalidRequest; } }
        public string ErrorMsg_InventoryFileMissing { get { return BackupRestoreFramework.ErrorMsg_InventoryFileMissing; } }
        public string ErrorMsg_InventoryItemMismatch { get { return BackupRestoreFramework.ErrorMsg_InventoryItemMismatch; } }
        public string ErrorMsg_InventoryItemMissing { get { return BackupRestoreFramework.ErrorMsg_InventoryItemMissing; } }
        public string ErrorMsg_NoSafePackageName { get { return BackupRestoreFramework.ErrorMsg_NoSafePackageName; } }
        public string ErrorMsg_ProblemReferences { get { return BackupRestoreFramework.ErrorMsg_ProblemReferences; } }
        public string ErrorMsg_UnableToCreateFolder { get { return BackupRestoreFramework.ErrorMsg_UnableToCreateFolder; } }
        public string ErrorMsg_UnknownCLIArgument { get { return BackupRestoreFramework.ErrorMsg_UnknownCLIArgument; } }
        public string ErrorMsg_UnknownCLIFlag { get { return BackupRestoreFramework.ErrorMsg_UnknownCLIFlag; } }
        public string ErrorMsg_UnknownCommand { get { return BackupRestoreFramework.ErrorMsg_UnknownCommand; } }
        public string ErrorMsg_UnknownError { get { return BackupRestoreFramework.ErrorMsg_UnknownError; } }
        /// <summary>
        /// Unlike FinalSettingsTitle, this format is returned raw for the caller to fill.
        /// </summary>
        public string FinalSettingsFormat { get { return BackupRestoreFramework.FinalSettingsFormat; } }
        public string IndentedItem { get { return BackupRestoreFramework.IndentedItem; } }
        public string InfoMsg_Canceled { get { return BackupRestoreFramework.InfoMsg_Canceled; } }
        public string InfoMsg_Completed { get { return BackupRestoreFramework.InfoMsg_Completed; } }
        public string InfoMsg_CompletedWithErrors { get { return BackupRestoreFramework.InfoMsg_CompletedWithErrors; } }
        public string InfoMsg_CompletedWithWarnings { get { return BackupRestoreFramework.InfoMsg_CompletedWithWarnings; } }

        /// <summary>
        /// Title of the --verbose settings listing
        /// </summary>
        public string FinalSettingsTitle
        {
            // Fills FinalSettingsValues with "default" and "command-line". The job tests expect
            // the result to read "Final set of default/command-line setting keys and values:" with
            // no "{0}" left in the output.
            get { return string.Format(BackupRestoreFramework.FinalSettingsValues, "default", "command-line"); }
        }
    }
}

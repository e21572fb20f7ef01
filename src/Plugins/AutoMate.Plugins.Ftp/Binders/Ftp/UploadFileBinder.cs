/*
 * Holds the upload activity's settings on top of SessionBinder's connection keys: the local files
 * and remote target, name, date and attribute filters, folder-structure and time handling, and the
 * transfer and overwrite rules.
 */
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Utilities.v10.Checksum;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the upload activity.
    /// </summary>
    public class UploadFileBinder : SessionBinder
    {
        public string RLocalFiles { get; set; }
        public string RRemoteFiles { get; set; }
        public string Dataset { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool ExcludeRegularExpression { get; set; }
        public bool IncludeSubFolders { get; set; }
        public bool HasIfOlderThan { get; set; }
        /// <summary>
        /// Created up front so a task file may omit them; an omitted date stays DateTime.MinValue.
        /// </summary>
        public DateTimeExpressionBinder IfOlderThan { get; set; } = new DateTimeExpressionBinder();
        public bool HasIfNewerThan { get; set; }
        public DateTimeExpressionBinder IfNewerThan { get; set; } = new DateTimeExpressionBinder();
        /// <summary>
        /// Also created up front; every AttributeState starts at Ignore (0).
        /// </summary>
        public AttributesBinder AttributesBinder { get; set; } = new AttributesBinder();
        public bool OnlyFolderStructure { get; set; }
        public bool PreserveFolderStructure { get; set; }
        public bool PreserveDateTime { get; set; }
        public string TimeZone { get; set; }
        public TransferMode TransferMode { get; set; }
        /// <summary>
        /// When left out, this is Overwrite and TransferMode is Binary, the first members of their
        /// enums.
        /// </summary>
        public TransferOptions TransferOption { get; set; }
        public bool OverwriteNewer { get; set; }
        public bool OverwriteIfAtDestination { get; set; }
        public bool ResetArchiveFlag { get; set; }
        public bool ValidateChecksum { get; set; }
        public ChecksumTypes ChecksumMode { get; set; }
    }
}

/*
 * Holds the FXP activity's settings: source and destination file paths, the session on the
 * receiving side, name filters, folder-structure and overwrite switches, the transfer type and an
 * optional checksum check.
 */
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Utilities.v10.Checksum;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the FXP activity.
    /// </summary>
    public class FxpBinder
    {
        public string RDestinationSession { get; set; }
        public string RSourceServerFiles { get; set; }
        public string RDestServerFiles { get; set; }
        public string Dataset { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool ExcludeRegularExpression { get; set; }
        public bool IncludeSubFolders { get; set; }
        public bool PreserveFolderStructure { get; set; }
        public TransferMode TransferMode { get; set; }
        public bool OverwriteIfExist { get; set; }
        public bool OverwriteIfAtDestination { get; set; }
        /// <summary>
        /// ChecksumMode chooses the hash; FtpBase.GetFileChecksum yields empty text when a server
        /// has none.
        /// </summary>
        public bool ValidateChecksum { get; set; }
        public ChecksumTypes ChecksumMode { get; set; }
    }
}

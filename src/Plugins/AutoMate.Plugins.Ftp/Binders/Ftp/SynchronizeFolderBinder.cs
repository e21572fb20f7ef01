/*
 * Holds the folder synchronization's settings: the remote and local folders, the direction,
 * overwrite rules, name filters, transfer type and checksum check.
 */
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Utilities.v10.Checksum;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the synchronize folder activity.
    /// </summary>
    public class SynchronizeFolderBinder
    {
        public string RRemoteFolder { get; set; }
        public string RLocalFolder { get; set; }
        public SynchronizationDirection SynchronizationDirection { get; set; }
        public bool IsExactCopy { get; set; }
        /// <summary>
        /// BiSyncOverwrite governs Bidirectional runs and UniSyncOverwrite one-way ones; when left
        /// out, each is NewerOverwritesOlder, its first member, whose GetParameter text is
        /// "newer_overwrites_older".
        /// </summary>
        public BiSyncOverwrite BiSyncOverwrite { get; set; }
        public UniSyncOverwrite UniSyncOverwrite { get; set; }
        /// <summary>
        /// FileConstruct's server-time conversions read such a zone as a TimeZoneInfo id, with
        /// empty meaning UTC.
        /// </summary>
        public string TimeZone { get; set; }
        public string Dataset { get; set; }
        public string IncludeMask { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool ExcludeRegularExpression { get; set; }
        public bool IncludeSubFolders { get; set; }
        public TransferMode TransferMode { get; set; }
        public bool ValidateChecksum { get; set; }
        public ChecksumTypes ChecksumMode { get; set; }
    }
}

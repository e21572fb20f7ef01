/*
 * Holds what the delete activity removes and how it filters names.
 */
using AutoMate.Plugins.Ftp.Actions;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the delete activity.
    /// </summary>
    public class DeleteFileBinder
    {
        public string RRemoteFiles { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool ExcludeRegularExpression { get; set; }
        public bool IncludeSubFolders { get; set; }
        /// <summary>
        /// Defaults to removing the file alone; FtpBase.DeleteFiles also removes an emptied folder
        /// only when its text's second line names STF_FILE_AND_EMPTY_FOLDER.
        /// </summary>
        public FTPTraversalMode FTPTraversalMode { get; set; } = FTPTraversalMode.STF_FILE;
    }
}

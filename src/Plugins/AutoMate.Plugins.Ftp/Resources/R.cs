/*
 * Holds the FTP plug-in's user-facing text as compile-time string constants in three groups:
 * progress messages for running activities, log lines and error texts. Entries with {0}, {1} or
 * {2} are composite format strings, so a caller fills them with String.Format and must pass at
 * least as many arguments as the highest index plus one, or a FormatException is thrown. Because
 * these are const fields, their values are copied into each assembly that reads them, so an edited
 * message appears there only after a rebuild.
 */
namespace AutoMate.Resources.Plugins.Ftp
{
    /// <summary>
    ///     The FTP plug-in's messages.
    /// </summary>
    public static class R
    {
        #region Activity messages

        /// <summary>
        /// Two slots: {0} is what is being logged on to and {1} is the session name, which appears
        /// in quotes in the output.
        /// </summary>
        public const string ActivityRunningFtpLogonSession = "Logging on to {0} as session '{1}'.";
        public const string ActivityRunningFtpLogOff = "Logging off from {0}.";
        public const string ActivityRunningFtpChangeFolder = "Changing the remote folder to {0}.";
        public const string ActivityRunningFtpCreateFolder = "Creating the remote folder {0}.";
        public const string ActivityRunningFtpRemoveFolder = "Removing the remote folder {0}.";
        /// <summary>
        /// The Total messages take one argument, a count, at the front of the text; a count of 3
        /// yields "3 file(s) to delete."
        /// </summary>
        public const string ActivityRunningFtpDeleteTotal = "{0} file(s) to delete.";
        public const string ActivityRunningFtpDelete = "Deleting {0}.";
        public const string ActivityRunningFtpRenameTotal = "{0} file(s) to rename.";
        /// <summary>
        /// Slot order follows the sentence: String.Format(R.ActivityRunningFtpRename, "a.txt",
        /// "b.txt") gives "Renaming a.txt to b.txt.", so swapped arguments reverse the reported
        /// direction.
        /// </summary>
        public const string ActivityRunningFtpRename = "Renaming {0} to {1}.";
        public const string ActivityRunningFtpUploadTotal = "{0} file(s) to upload.";
        public const string ActivityRunningFtpUpload = "Uploading {0} to {1}.";
        public const string ActivityRunningFtpDownloadTotal = "{0} file(s) to download.";
        public const string ActivityRunningFtpDownload = "Downloading {0} to {1}.";
        /// <summary>
        /// This is the only entry in the class with three slots; {2} lands inside the parentheses
        /// after both folder names.
        /// </summary>
        public const string ActivityRunningFtpSyncFolder = "Synchronizing the remote folder {0} and the local folder {1} ({2}).";
        public const string ActivityRunningFtpAdvance = "Running the FTP command {0}.";
        public const string ActivityRunningFtpFilesTotal = "{0} file(s) to copy.";
        public const string ActivityRunningFtpFxp = "Copying {0} to {1}.";

        #endregion

        #region Log messages

        public const string LogRootDirectory = "Root folder: {0}";
        public const string LogCurrentDirectory = "Current folder: {0}";
        public const string LogCurrentFolder = "Current folder: {0}";
        public const string LogCreateDirectory = "Creating the folder {0}.";
        public const string LogTotalRemote = "{0} remote item(s) found.";
        public const string LogTotalLocal = "{0} local item(s) found.";
        /// <summary>
        /// Among the skip messages, only LogFileSkipped takes a second argument, shown in
        /// parentheses; the others need just the item in {0}.
        /// </summary>
        public const string LogFileIsIgnored = "{0} is already at the target and is ignored.";
        public const string LogFileSkipped = "{0} is skipped ({1}).";
        public const string LogFileIsOlder = "{0} is older than the file at the target and is skipped.";
        public const string LogFileIsSynced = "{0} has just been synchronized and is skipped.";

        #endregion

        #region Errors

        /// <summary>
        /// The {0} slot holds the detail that follows the colon.
        /// </summary>
        public const string ErrorFtpFailed_f = "The FTP operation failed: {0}";
        /// <summary>
        /// Of the error texts, only those whose names end in _f contain a {0} slot; the rest, like
        /// this one, are complete sentences and need no formatting arguments.
        /// </summary>
        public const string ErrorUnAuthorized = "The user name or the password is incorrect.";
        public const string ErrorConnectionRefuse = "The server refused the connection.";
        public const string ErrorConnectionTimeout = "The connection timed out.";
        public const string ErrorCoundNotConnectToServer = "Could not connect to the server.";
        public const string ErrorDNSLookupFailure = "The host name could not be resolved.";
        public const string ErrorValidateSftpHostKey = "The SFTP server's host key is not among the known host keys.";
        public const string ErrorCouldNotDetermineLocation = "Could not determine the location.";
        public const string ErrorFileAlreadyExist_f = "The file {0} already exists.";
        public const string ErrorFileNotExistAtDestination_f = "The file {0} does not exist at the destination.";
        public const string ErrorFileIsOlder_f = "The file {0} is older than the file at the destination.";
        public const string ErrorChecksumFailed = "The checksums of the source and the target do not match.";
        public const string ErrorChecksumNotSupported = "The server does not support checksums.";
        /// <summary>
        /// These messages have no slot, so they cannot name the files or folders involved.
        /// </summary>
        public const string ErrorNoFilesWereCopied = "No files were copied.";
        public const string ErrorNoFilesWereDeleted = "No files were deleted.";
        public const string ErrorNoFilesWereDownloaded = "No files were downloaded.";
        public const string ErrorNoFilesWereRenamed = "No files were renamed.";
        public const string ErrorNoFilesWereUploaded = "No files were uploaded.";
        public const string ErrorNoFoldersWereDeleted = "No folders were deleted.";

        #endregion
    }
}

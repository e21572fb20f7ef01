/*
 * Declares the error codes that the FTP activities report, covering connection and login failures,
 * folder, file and transfer steps, checksums and empty results.
 */
namespace AutoMate.Plugins.Ftp.Actions
{
    /// <summary>
    ///     The error codes of the FTP activities.
    /// </summary>
    public enum FtpErrors
    {
        /// <summary>
        /// Members take values from zero in declaration order, so UnknownError is 0 and the
        /// default; inserting a member renumbers every later code.
        /// </summary>
        UnknownError,
        FTPFailed,
        FtpFailedExt,
        FtpCommandFailed,
        UnAuthorized,
        ConnectionRefused,
        ConnectionTimedOut,
        ConnectionInactiveOrFailed,
        HostCanNotBeResolved,
        ValidateSftpHostKeyFailed,
        AccessLocalInfo,
        ChangeFolderFailed,
        CreateFolderFailed,
        RemoveFolderFailed,
        RenameFailed,
        DeleteFileFailed,
        DownloadFileFailed,
        RemoteFileDirectoryIsEmptyOrDoesNotExist,
        ExistingFile,
        FileAlreadyExist,
        FileIsOlder,
        FileNotExistAtDestination,
        DestinationFileNotExist,
        ChecksumFailed,
        FileChecksumFailed,
        ChecksumNotSupported,
        Unsupported,
        NoFilesCopied,
        NoFilesDeleted,
        NoFilesDownloaded,
        NoFilesRenamed,
        NoFilesUploaded,
        NoFoldersDeleted
    }
}

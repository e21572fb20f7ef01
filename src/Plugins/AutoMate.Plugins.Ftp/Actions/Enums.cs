namespace AutoMate.Plugins.Ftp.Actions
{
    /// <summary>How a session reaches its server.</summary>
    public enum ConnectionType
    {
        Ftp,
        FTPS_ExplicitSSL,
        FTPS_ImplicitSSL,
        SFPT_OverSSH,
        SFPT_OverSSHWithCL
    }

    /// <summary>The unit of a time-out.</summary>
    public enum Measure
    {
        Milliseconds,
        Seconds,
        Minutes,
        Hours
    }

    /// <summary>The proxy a session goes through; DefaultSettings takes the host's.</summary>
    public enum ProxyType
    {
        DefaultSettings,
        None,
        HTTP,
        SOCKS4,
        SOCKS5
    }

    /// <summary>Where the FTPS client certificate comes from.</summary>
    public enum CertificateSource
    {
        CurrentUserStore,
        Store,
        File
    }

    /// <summary>Whether the SFTP server's host key is checked.</summary>
    public enum SftpHostKey
    {
        IgnoreAll,
        UseCustom
    }

    /// <summary>What to do with an SFTP host key that is not in the known-keys file.</summary>
    public enum SftpHostKeyValidateOptions
    {
        AddToList,
        GenerateException
    }

    /// <summary>Whether the server's algorithms are taken, or the session's own lists.</summary>
    public enum SftpCipherSelection
    {
        Server,
        Custom
    }

    /// <summary>Where an activity's connection comes from.</summary>
    public enum Provider
    {
        Session,
        Custom
    }

    /// <summary>The direction of a folder synchronization.</summary>
    public enum SynchronizationDirection
    {
        Upload,
        Download,
        Bidirectional
    }

    /// <summary>What a transfer does with a file that is already at its target.</summary>
    public enum TransferOptions
    {
        Overwrite,
        ErrorIfExist,
        ResumeDownload,
        DoNotTransfer
    }

    /// <summary>The FTP transfer type.</summary>
    public enum TransferMode
    {
        Binary,
        Ascii
    }

    /// <summary>The commands of the advanced activity.</summary>
    public enum FtpCommand
    {
        Quote,
        Site,
        Help,
        System,
        PWD,
        PassiveMode,
        CDUP,
        GetFileFiles,
        GetFolderFiles,
        Download,
        DownloadFiles,
        Upload,
        UploadFiles,
        RenameFile,
        DeleteFile,
        DeleteFiles,
        FileExists,
        DirectoryExists,
        GetChecksum,
        CreateFolder,
        GoTo,
        DeleteFolder,
        SetConnectionToPrivate,
        SetTransferTypeToAscii,
        SetTransferTypeToBinary
    }

    /// <summary>What the delete activity removes: the file alone, or the file and the folder it leaves empty.</summary>
    public enum FTPTraversalMode
    {
        STF_FILE,
        STF_FILE_AND_EMPTY_FOLDER
    }

    /// <summary>The state a file attribute must have to pass a filter.</summary>
    public enum AttributeState
    {
        Ignore = 0,
        Set = 1,
        NotSet = 2
    }

    /// <summary>Which side wins when a file is on both sides of a two-way synchronization.</summary>
    public enum BiSyncOverwrite
    {
        NewerOverwritesOlder,
        LocalOverwritesRemote,
        RemoteOverwritesLocal,
        Ignore
    }

    /// <summary>What a one-way synchronization does with a file that is already at its target.</summary>
    public enum UniSyncOverwrite
    {
        NewerOverwritesOlder,
        Overwrite,
        Ignore
    }

    /// <summary>
    ///     The parameters of the synchronization's overwrite rules, as SynchronizeFolderRuntime compares them.
    /// </summary>
    public static class SyncOverwriteExtensions
    {
        public static string GetParameter(this BiSyncOverwrite value)
        {
            switch (value)
            {
                case BiSyncOverwrite.LocalOverwritesRemote: return "local_overwrites_remote";
                case BiSyncOverwrite.RemoteOverwritesLocal: return "remote_overwrites_local";
                case BiSyncOverwrite.Ignore: return "ignore";
                default: return "newer_overwrites_older";
            }
        }

        public static string GetParameter(this UniSyncOverwrite value)
        {
            switch (value)
            {
                case UniSyncOverwrite.Overwrite: return "overwrite";
                case UniSyncOverwrite.Ignore: return "ignore";
                default: return "newer_overwrites_older";
            }
        }
    }
}

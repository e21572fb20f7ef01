namespace AutoMate.Plugins.Ftp.Activities.Ftp
{
    /// <summary>Opens a named session.</summary>
    public class LogonActivity
    {
    }

    /// <summary>Closes a session.</summary>
    public class LogoffActivity
    {
    }

    /// <summary>Changes the session's working folder.</summary>
    public class ChangeFolderActivity
    {
    }

    /// <summary>Creates a remote folder.</summary>
    public class CreateFolderActivity
    {
    }

    /// <summary>Deletes remote files.</summary>
    public class DeleteActivity
    {
    }

    /// <summary>Removes remote folders.</summary>
    public class RemoveFolderActivity
    {
    }

    /// <summary>Renames or moves remote files.</summary>
    public class RenameActivity
    {
    }

    /// <summary>Uploads local files.</summary>
    public class UploadActivity
    {
    }

    /// <summary>Downloads remote files.</summary>
    public class DownloadActivity
    {
    }

    /// <summary>Synchronizes a local and a remote folder.</summary>
    public class SynchronizeFolderActivity
    {
    }

    /// <summary>Runs one of the advanced FTP commands.</summary>
    public class AdvancedActivity
    {
    }

    /// <summary>Copies files from one session's server straight to another's.</summary>
    public class FxpActivity
    {
    }
}

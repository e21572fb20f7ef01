namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>The settings of the change folder activity.</summary>
    public class ChangeFolderBinder
    {
        public string RRemoteFolder { get; set; }
    }

    /// <summary>The settings of the create folder activity.</summary>
    public class CreateFolderBinder
    {
        public string RRemoteFolder { get; set; }
    }

    /// <summary>The settings of the remove folder activity.</summary>
    public class RemoveFolderBinder
    {
        public string RRemoteFolder { get; set; }
        public bool IsMatchCase { get; set; }
    }
}

/*
 * Holds the rename activity's settings: which remote files, their new name, the name filters
 * shared with other file activities, and two switches for a target that already exists.
 */
namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the rename activity.
    /// </summary>
    public class RenameFileBinder
    {
        public string RRemoteFiles { get; set; }
        public string RNewName { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool ExcludeRegularExpression { get; set; }
        public bool IncludeSubFolders { get; set; }
        public bool OverwriteIfExist { get; set; }
        public bool OverwriteIfAtDestination { get; set; }
    }
}

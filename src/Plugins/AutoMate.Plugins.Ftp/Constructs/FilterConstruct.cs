/*
 * Carries the selection rules that FtpBase.GetRemoteFileList applies to each listed entry.
 */
using System;

namespace AutoMate.Plugins.Ftp.Constructs
{
    /// <summary>
    ///     What a remote listing selects.
    /// </summary>
    public class FilterConstruct
    {
        public bool MatchCase { get; set; }
        public bool RegularExpression { get; set; }
        public string ExcludeMask { get; set; }
        public bool SubFolder { get; set; }
        /// <summary>
        /// The bounds are strict: an entry dated exactly OlderDateTime or NewerDateTime is left
        /// out.
        /// </summary>
        public bool IsOlder { get; set; }
        public DateTime OlderDateTime { get; set; }
        public bool IsNewer { get; set; }
        public DateTime NewerDateTime { get; set; }
        /// <summary>
        /// OnlyFolders wins over BothFileandFolder; with neither set, only files pass.
        /// </summary>
        public bool OnlyFolders { get; set; }
        public bool BothFileandFolder { get; set; }
    }
}

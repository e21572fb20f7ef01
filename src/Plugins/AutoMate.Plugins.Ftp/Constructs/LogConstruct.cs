namespace AutoMate.Plugins.Ftp.Constructs
{
    /// <summary>
    ///     The log options of a connection and the conversation of its current step.
    /// </summary>
    public class LogConstruct
    {
        /// <summary>
        /// Debug makes an FTP connection log every FluentFTP message, not only the lines starting
        /// with "Command:" or "Response:".
        /// </summary>
        public bool Debug { get; set; }
        public bool HasLog { get; set; }
        public string LogFile { get; set; }
        public bool OverwriteLog { get; set; }

        /// <summary>The commands and replies of the current step.</summary>
        public string LogCommunication { get; set; } = string.Empty;

        /// <summary>The last command an advanced step sent.</summary>
        public string SentCommand { get; set; } = string.Empty;

        /// <summary>The server's reply to that command.</summary>
        public string Response { get; set; } = string.Empty;
    }
}

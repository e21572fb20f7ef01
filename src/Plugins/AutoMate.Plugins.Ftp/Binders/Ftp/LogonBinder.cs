namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The settings of the logon activity: a connection and the name of the session it opens.
    /// </summary>
    public class LogonBinder : SessionBinder
    {
        public string SessionName { get; set; }
    }
}

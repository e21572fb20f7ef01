namespace AutoMate.Plugins.Ftp
{
    /// <summary>
    ///     The FTP plug-in: log on, log off, folders, files, transfers, synchronization, advanced commands and FXP
    ///     over FTP, FTPS and SFTP.
    /// </summary>
    public class FtpPlugin
    {
    }
}

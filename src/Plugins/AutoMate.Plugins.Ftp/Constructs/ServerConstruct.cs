/*
 * Holds the settings of one FTP, FTPS or SFTP connection, which FtpBase keeps as Server, plus what
 * the connection reports back: the SFTP host key fingerprint and its working folders. Its time-out
 * is in milliseconds, so thirty seconds is 30000. LogOptions and Proxy are created with the
 * object, so code may write to them at once.
 */
using System.Security.Authentication;
using AutoMate.Plugins.Ftp.Actions;

namespace AutoMate.Plugins.Ftp.Constructs
{
    /// <summary>
    ///     The settings of a connection to an FTP, FTPS or SFTP server, and what the connection learns of it.
    /// </summary>
    public class ServerConstruct
    {
        #region Connection

        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// IsSftp is true for both SFPT_ types; FileConstruct.GetFtpServerDateTime, given that
        /// flag, returns local time instead of converting to a zone.
        /// </summary>
        public ConnectionType ConnectionType { get; set; }

        /// <summary>The time-out in milliseconds.</summary>
        public int Timeout { get; set; }

        public int UploadBufferSize { get; set; }
        public bool PassiveMode { get; set; }
        public bool UseCompression { get; set; }
        public bool UseFips { get; set; }
        public string FtpOption { get; set; }
        /// <summary>
        /// FtpBase writes here: GetLongList sets SentCommand to "LIST " plus the path and Response
        /// to the names one per line, GetShortList then replaces SentCommand with "NLST ", and
        /// AppendLog adds each line to LogCommunication.
        /// </summary>
        public LogConstruct LogOptions { get; set; } = new LogConstruct();
        public ProxyConstruct Proxy { get; set; } = new ProxyConstruct();

        /// <summary>True for the two SFTP connection types.</summary>
        public bool IsSftp => ConnectionType == ConnectionType.SFPT_OverSSH || ConnectionType == ConnectionType.SFPT_OverSSHWithCL;

        #endregion

        #region FTPS

        public bool EncryptDataChannel { get; set; }
        public bool IgnoreServerCertificate { get; set; }
        public bool ClearCommandChannel { get; set; }
        public bool IsTumbleweed { get; set; }
        public CertificateSource CertSource { get; set; }
        public string CertificateIssuer { get; set; }
        public string CertificateSerial { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
        public string CertificatePrivateKey { get; set; }
        public string TlsCipher { get; set; }
        public string TlsOption { get; set; }
        /// <summary>
        /// With no initializer, this starts at SslProtocols.None (0), as SessionBinder's SSLVersion
        /// does.
        /// </summary>
        public SslProtocols SSLProtocolVersion { get; set; }

        #endregion

        #region SFTP

        public string SftpProtocolVersion { get; set; }
        public string SftpAuthentication { get; set; }
        public SftpCipherSelection CipherSelection { get; set; }
        public string SftpMacAlgorithms { get; set; }
        public string SftpEncryptionAlgorithms { get; set; }
        public string SftpKeyExchangeAlgorithms { get; set; }
        public string SftpPublicKeyAlgorithms { get; set; }
        public string SftpPrivateKey { get; set; }
        public string SftpKeyPassPhrase { get; set; }
        /// <summary>
        /// With no initializer, HostKey starts at IgnoreAll, the first member.
        /// </summary>
        public SftpHostKey HostKey { get; set; }
        public SftpHostKeyValidateOptions ValidationOptions { get; set; }

        /// <summary>The fingerprint of the SFTP server's host key, as the connection saw it.</summary>
        public string ServerKey { get; set; }

        #endregion

        #region Folders

        /// <summary>The working folder right after login.</summary>
        public string RootDirectory { get; set; }

        /// <summary>The SFTP session's working folder.</summary>
        public string CurrentDirectory { get; set; }

        #endregion
    }
}

/*
 * Holds every connection setting a step can carry, grouped as server, log, FTPS, SFTP and proxy;
 * LogonBinder and UploadFileBinder inherit it, so their task-file properties take the same keys.
 * Initializer values stand whenever the JSON leaves a key out, since System.Text.Json only sets
 * the properties it finds.
 */
using System.Security.Authentication;
using AutoMate.Plugins.Ftp.Actions;

namespace AutoMate.Plugins.Ftp.Binders.Ftp
{
    /// <summary>
    ///     The connection settings of a step that opens its own connection.
    /// </summary>
    public class SessionBinder
    {
        #region Server

        public string RHost { get; set; }
        /// <summary>
        /// 21 is the standard FTP control port; it stays unless the step sets another.
        /// </summary>
        public int RPort { get; set; } = 21;
        public bool IsAnonymouseLogon { get; set; }
        public string RUserName { get; set; }
        public string ServerPassword { get; set; }
        public ConnectionType ConnectionType { get; set; } = ConnectionType.Ftp;
        /// <summary>
        /// Text, not a number, read with Measure as its unit: "30" with Seconds is thirty seconds,
        /// which would be 30000 in ServerConstruct's millisecond Timeout.
        /// </summary>
        public string TimeOut { get; set; } = "30";
        public Measure Measure { get; set; } = Measure.Seconds;
        /// <summary>
        /// 65536 bytes, that is 64 KiB.
        /// </summary>
        public int RUploadBufferSize { get; set; } = 65536;
        public bool IsPassiveMode { get; set; } = true;
        public bool IsCompression { get; set; }
        public bool IsFIPSMode { get; set; }
        public string FTPOptions { get; set; }

        #endregion

        #region Log

        public bool Debug { get; set; }
        public string LogFile { get; set; }
        public bool IsLogfileOverwrite { get; set; } = true;

        #endregion

        #region FTPS

        public bool IsEncryptDataChannel { get; set; } = true;
        public bool IsIgnoreCertificate { get; set; }
        public bool IsClearCommandChannel { get; set; }
        public bool IsEnableTumbleweed { get; set; }
        public CertificateSource CertificateSource { get; set; } = CertificateSource.CurrentUserStore;
        public string CertificateFile { get; set; }
        public string CertificatePassphrase { get; set; }
        public string PrivateKey { get; set; }
        public string CertificateIssuer { get; set; }
        public string CertificateSerialNumber { get; set; }
        public string TLSCiphers { get; set; }
        public string TLSOptions { get; set; }
        /// <summary>
        /// SslProtocols.None leaves the choice of TLS version to the operating system.
        /// </summary>
        public SslProtocols SSLVersion { get; set; } = SslProtocols.None;

        #endregion

        #region SFTP

        /// <summary>
        /// A comma-separated list of SFTP protocol versions, all three by default.
        /// </summary>
        public string SFTPVersions { get; set; } = "Sftp2,Sftp3,Sftp4";
        public string AuthType { get; set; } = string.Empty;
        /// <summary>
        /// With Server the server's algorithms are taken; the four algorithm lists below matter
        /// with Custom.
        /// </summary>
        public SftpCipherSelection SftpCipherSelection { get; set; } = SftpCipherSelection.Server;
        public string MACAlgo { get; set; }
        public string EncryptAlgo { get; set; }
        public string KeyExchangeAlgo { get; set; }
        public string PublicKeyAlgo { get; set; }
        public string PrivateKeyFile { get; set; }
        public string SFTPKeyPassphrase { get; set; }
        public bool IsValidateSFTP { get; set; }
        public SftpHostKeyValidateOptions SftpHostKeyValidateOptions { get; set; } = SftpHostKeyValidateOptions.AddToList;

        #endregion

        #region Proxy

        /// <summary>
        /// DefaultSettings takes the host's proxy, unlike ProxyConstruct, whose Type starts at
        /// None.
        /// </summary>
        public ProxyType ProxyType { get; set; } = ProxyType.DefaultSettings;
        public string ProxyServer { get; set; }
        public int RProxyPort { get; set; } = 1028;
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }

        #endregion
    }
}

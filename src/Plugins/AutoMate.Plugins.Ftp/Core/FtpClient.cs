/*
 * Implements FtpBase for plain FTP and FTPS over FluentFTP. Login builds a client, either direct
 * or through an HTTP or SOCKS proxy, and copies the ServerConstruct settings into its config. It
 * then connects and records the root folder. Every other member forwards to the client field, so
 * Login must run first and Logoff ends it. The direct client is a nested subclass that can send
 * CCC after login, which SetCCC uses by reconnecting. Failed connections are reworded by
 * LoginError, and a raw TCP probe finds the cause of I/O failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Constructs;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;
using FluentClient = FluentFTP.FtpClient;

namespace AutoMate.Plugins.Ftp.Core
{
    /// <summary>
    ///     A connection to an FTP or FTPS server, over FluentFTP.
    /// </summary>
    public class FtpClient : FtpBase
    {
        /// <summary>
        /// Null until Login, replaced on each Login and disposed by Logoff or by a failed connect.
        /// </summary>
        private FluentClient client;

        public FtpClient(ServerConstruct server) : base(server)
        {
        }

        #region Connection

        public override void Login()
        {
            client = CreateClient();
            client.Host = Server.Host;
            client.Port = Server.Port;
            client.Credentials = new NetworkCredential(Server.Username, Server.Password);
            var config = client.Config;
            // Only the two FTPS types turn on TLS; every other connection type connects in plain
            // text.
            config.EncryptionMode = Server.ConnectionType == ConnectionType.FTPS_ExplicitSSL ? FtpEncryptionMode.Explicit
                : Server.ConnectionType == ConnectionType.FTPS_ImplicitSSL ? FtpEncryptionMode.Implicit : FtpEncryptionMode.None;
            config.DataConnectionType = Server.PassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            // One value feeds all four FluentFTP time-outs, which FluentFTP reads as milliseconds;
            // Probe waits the same span.
            config.ConnectTimeout = config.ReadTimeout = config.DataConnectionConnectTimeout = config.DataConnectionReadTimeout = Server.Timeout;
            // FluentFTP encrypts the data connections only while the command channel is encrypted: after CCC both go in clear.
            config.DataConnectionEncryption = Server.EncryptDataChannel && !Server.ClearCommandChannel;
            config.ValidateAnyCertificate = Server.IgnoreServerCertificate;
            config.SslProtocols = Server.SSLProtocolVersion;
            config.EncryptAuthenticationOnly = Server.ClearCommandChannel;
            // ServerTime keeps listing times on the server's clock, as FileConstruct.ModifiedDate
            // expects.
            config.TimeConversion = FtpDate.ServerTime;
            // Zero or a negative size keeps FluentFTP's default chunk size.
            if (Server.UploadBufferSize > 0) config.TransferChunkSize = Server.UploadBufferSize;
            var certificate = GetClientCertificate();
            if (certificate != null) config.ClientCertificates.Add(certificate);
            // Lines starting with "Command:" or "Response:" always reach the step's log; any other
            // FluentFTP message is kept only in debug mode.
            client.LegacyLogger = (level, message) =>
            {
                if (Server.LogOptions.Debug || message.StartsWith("Command:") || message.StartsWith("Response:")) AppendLog(message);
            };
            try
            {
                client.Connect();
            }
            catch (Exception e)
            {
                client.Dispose();
                // An IOException from FluentFTP is replaced by the probe's error when the probe
                // finds one, and otherwise kept. Only an authentication failure with code 530
                // counts as refused credentials. For example, a closed port makes the probe fail
                // with a SocketException of ConnectionRefused, and LoginError turns it into the
                // "actively refused" message.
                throw LoginError(e is IOException ? Probe() ?? e : e, e is FtpAuthenticationException auth && auth.CompletionCode == "530");
            }
            // Read after connecting, so it is the folder the server starts the session in.
            Server.RootDirectory = client.GetWorkingDirectory();
        }

        /// <summary>
        ///     FluentFTP does not say why a connection failed: the error of a plain connection to the same port, if any.
        /// </summary>
        private Exception Probe()
        {
            // Returns null when a plain TCP connect completes within the time-out, a
            // TimeoutException when it does not, or the exception it throws. A refused connect
            // surfaces as an AggregateException wrapping the SocketException, which LoginError
            // finds by walking InnerException.
            try
            {
                using (var tcp = new TcpClient())
                    return tcp.ConnectAsync(Server.Host, Server.Port).Wait(Server.Timeout) ? null : new TimeoutException();
            }
            catch (Exception e)
            {
                return e;
            }
        }

        private FluentClient CreateClient()
        {
            var proxy = Server.Proxy;
            // Without a proxy server name, the proxy type is not read and the connection goes
            // direct.
            if (proxy == null || string.IsNullOrEmpty(proxy.Server)) return new ClearChannelClient();
            // Proxy credentials are sent only when a proxy user name is given; the FTP host and
            // login are repeated because the proxy client connects through the profile.
            var profile = new FtpProxyProfile
            {
                ProxyHost = proxy.Server,
                ProxyPort = proxy.Port,
                ProxyCredentials = string.IsNullOrEmpty(proxy.Username) ? null : new NetworkCredential(proxy.Username, proxy.Password),
                FtpHost = Server.Host,
                FtpPort = Server.Port,
                FtpCredentials = new NetworkCredential(Server.Username, Server.Password)
            };
            switch (proxy.Type)
            {
                case ProxyType.HTTP: return new FtpClientHttp11Proxy(profile);
                case ProxyType.SOCKS4: return new FtpClientSocks4Proxy(profile);
                case ProxyType.SOCKS5: return new FtpClientSocks5Proxy(profile);
                // DefaultSettings and None connect direct even when a proxy server is named, and
                // only this direct client can send CCC.
                default: return new ClearChannelClient();
            }
        }

        /// <summary>
        ///     FluentFTP's client, sending CCC itself after login when Config.EncryptAuthenticationOnly is set: it reads the
        ///     server's TLS close_notify before it goes on in clear, so that the alert is not read as part of the next reply.
        /// </summary>
        private class ClearChannelClient : FluentClient
        {
            /// <summary>The encryption that CCC turned off: a new connection logs on with it again.</summary>
            private FtpEncryptionMode? clearedEncryption;

            public override void Connect(bool reConnect)
            {
                // A connection that CCC cleared earlier had its mode set to None, so the saved
                // mode is restored for the new connection to log on with TLS again.
                if (clearedEncryption.HasValue) Config.EncryptionMode = clearedEncryption.Value;
                var clear = Config.EncryptAuthenticationOnly;
                // Hidden from the base Connect so FluentFTP sends no CCC of its own; the finally
                // block restores it even when connecting throws.
                Config.EncryptAuthenticationOnly = false;
                try
                {
                    base.Connect(reConnect);
                }
                finally
                {
                    Config.EncryptAuthenticationOnly = clear;
                }
                // Nothing to clear when CCC was not asked for or the connection never became
                // encrypted.
                if (!clear || !m_stream.IsEncrypted) return;
                // A refused CCC throws, leaving the connection encrypted.
                var reply = Execute("CCC");
                if (!reply.Success) throw new FtpCommandException(reply);
                m_stream.Read(new byte[1], 0, 1); // SslStream ends at the close_notify and reads nothing
                m_stream.DeActivateEncryptionAsync().AsTask().Wait();
                // The mode is saved and then set to None, so the rest of the session runs as plain
                // FTP; the next Connect restores it at the top.
                clearedEncryption = Config.EncryptionMode;
                Config.EncryptionMode = FtpEncryptionMode.None;
            }
        }

        private X509Certificate2 GetClientCertificate()
        {
            // From a file, a PKCS#12 file is opened with the password when no private key is
            // given; otherwise a PEM certificate is paired with the key file.
            if (Server.CertSource == CertificateSource.File)
            {
                return string.IsNullOrEmpty(Server.CertificatePrivateKey)
                    ? X509CertificateLoader.LoadPkcs12FromFile(Server.CertificatePath, Server.CertificatePassword)
                    : X509Certificate2.CreateFromPemFile(Server.CertificatePath, Server.CertificatePrivateKey);
            }
            // Only Store searches the current user's personal store; any other source except File
            // sends no certificate.
            if (Server.CertSource != CertificateSource.Store) return null;
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Matches the serial number, expired certificates included, then takes the first
                // whose issuer contains the configured text (case-sensitive). The result is null
                // when none matches.
                return store.Certificates.Find(X509FindType.FindBySerialNumber, Server.CertificateSerial, false)
                    .FirstOrDefault(c => c.Issuer.Contains(Server.CertificateIssuer));
            }
        }

        public override void Logoff()
        {
            client.Disconnect();
            client.Dispose();
        }

        /// <summary>
        ///     Reconnects with the command channel cleared after login (CCC is sent only then), in the same folder.
        /// </summary>
        public override void SetCCC()
        {
            // Saved because the reconnect lands in the login folder.
            var folder = client.GetWorkingDirectory();
            client.Config.EncryptAuthenticationOnly = true;
            client.Config.DataConnectionEncryption = false;
            client.Disconnect();
            // Reconnecting runs ClearChannelClient.Connect, which sends CCC because the flag is
            // now set; through a proxy client no CCC is sent.
            client.Connect();
            client.SetWorkingDirectory(folder);
        }

        public override object GetRawFtp()
        {
            // UploadToAnotherServer on another FtpClient casts this object back to FluentFTP's
            // client.
            return client;
        }

        public override void SendCommand(string command)
        {
            var reply = client.Execute(command);
            // Stored before the success check, so the step log shows the command and reply even
            // when it throws. The response puts any informational lines before the final "code
            // message" line.
            Server.LogOptions.SentCommand = command;
            Server.LogOptions.Response = string.IsNullOrEmpty(reply.InfoMessages)
                ? reply.Code + " " + reply.Message
                : reply.InfoMessages + Environment.NewLine + reply.Code + " " + reply.Message;
            if (!reply.Success) throw new FtpCommandException(reply);
        }

        public override void SetTransferType(string type)
        {
            // Any text except "ascii" (any case) selects Binary.
            var dataType = type.Equals("ascii", StringComparison.OrdinalIgnoreCase) ? FtpDataType.ASCII : FtpDataType.Binary;
            // The one setting covers uploads, downloads and FXP copies alike.
            client.Config.UploadDataType = client.Config.DownloadDataType = client.Config.FXPDataType = dataType;
        }

        #endregion

        #region Folders and files

        public override string GetWorkingDirectory()
        {
            return client.GetWorkingDirectory();
        }

        public override void ChangeFolder(string path)
        {
            client.SetWorkingDirectory(path);
        }

        public override void CreateFolder(string path)
        {
            // Forced creation also makes the missing parent folders.
            client.CreateDirectory(path, true);
        }

        public override void BaseCreateFolder(string path)
        {
            client.CreateDirectory(path, false);
        }

        public override void RemoveFolder(string path)
        {
            // Deletes the folder together with all it holds.
            client.DeleteDirectory(path);
        }

        public override void BaseRemoveFolder(string path)
        {
            // Sent raw so nothing but the one folder is removed; the server's refusal (for example
            // a non-empty folder) becomes an exception.
            var reply = client.Execute("RMD " + path);
            if (!reply.Success) throw new FtpCommandException(reply);
        }

        public override void Rename(string oldPath, string newPath)
        {
            client.Rename(oldPath, newPath);
        }

        public override bool FileExist(string path)
        {
            return client.FileExists(path);
        }

        public override bool DirExist(string path)
        {
            return client.DirectoryExists(path);
        }

        public override FileConstruct GetRemoteFileInfo(string path)
        {
            return ToFileConstruct(client.GetObjectInfo(path, true));
        }

        public override void SetFileDateTime(string path, DateTime time)
        {
            client.SetModifiedTime(path, time);
        }

        public override string GetFileChecksum(string path, string type)
        {
            // The type is matched case-insensitively against FluentFTP's algorithm names, so "md5"
            // selects MD5; an unknown name gives an empty result without asking the server.
            if (!Enum.TryParse(type, true, out FtpHashAlgorithm algorithm)) return string.Empty;
            try
            {
                var hash = client.GetChecksum(path, algorithm);
                // An invalid hash, a command the server rejects, or an unimplemented algorithm all
                // give empty text, which callers read as no checksum.
                return hash.IsValid ? hash.Value : string.Empty;
            }
            catch (Exception e) when (e is NotImplementedException || e is FtpCommandException)
            {
                return string.Empty;
            }
        }

        protected override void DeleteFile(string path)
        {
            client.DeleteFile(path);
        }

        protected override List<FileConstruct> ListFolder(string folder)
        {
            return client.GetListing(folder).Select(ToFileConstruct).ToList();
        }

        private static FileConstruct ToFileConstruct(FtpListItem item)
        {
            return new FileConstruct
            {
                Name = item.Name,
                FullName = item.FullName,
                Size = item.Size,
                ModifiedDate = item.Modified,
                IsDirectory = item.Type == FtpObjectType.Directory,
                Attribute = item.Chmod.ToString()
            };
        }

        #endregion

        #region Transfers

        public override void Upload(string localFile, string remoteFile, string mode, TransferOptions option)
        {
            SetMode(mode);
            // ResumeDownload resumes and DoNotTransfer skips; Overwrite and ErrorIfExist both
            // overwrite. A skipped file returns Skipped, not Failed, so it does not throw.
            var exists = option == TransferOptions.ResumeDownload ? FtpRemoteExists.Resume
                : option == TransferOptions.DoNotTransfer ? FtpRemoteExists.Skip : FtpRemoteExists.Overwrite;
            // The true argument creates missing remote folders on the way to the target.
            if (client.UploadFile(localFile, remoteFile, exists, true) == FtpStatus.Failed)
                throw new FtpException("The upload of " + localFile + " failed.");
        }

        public override void Download(string remoteFile, string localFile, string mode, TransferOptions option)
        {
            SetMode(mode);
            // Follows the same mapping as Upload, on the local side.
            var exists = option == TransferOptions.ResumeDownload ? FtpLocalExists.Resume
                : option == TransferOptions.DoNotTransfer ? FtpLocalExists.Skip : FtpLocalExists.Overwrite;
            if (client.DownloadFile(localFile, remoteFile, exists) == FtpStatus.Failed)
                throw new FtpException("The download of " + remoteFile + " failed.");
        }

        /// <summary>
        /// Left empty on purpose; the call exists only to satisfy FtpBase.
        /// </summary>
        public override void AdjustFileTimes(bool adjust)
        {
            // FTP transfers keep the time through SetFileDateTime, which the activities call.
        }

        public override void UploadToAnotherServer(string sourceFile, string destinationFile, string mode, object destination)
        {
            SetMode(mode);
            // The destination must be another FluentFTP client from GetRawFtp; any other object
            // fails this cast.
            var target = (FluentClient)destination;
            if (client.TransferFile(sourceFile, target, destinationFile, true, FtpRemoteExists.Overwrite) == FtpStatus.Failed)
                throw new FtpException("The FXP transfer of " + sourceFile + " failed.");
            // FluentFTP ends an FXP transfer with a NOOP on both connections and leaves the replies unread.
            client.GetReply();
            // Without these reads, each connection's next command would receive the stale NOOP
            // reply.
            target.GetReply();
        }

        private void SetMode(string mode)
        {
            // Empty text keeps the transfer type already set.
            if (!string.IsNullOrEmpty(mode)) SetTransferType(mode);
        }

        #endregion
    }
}

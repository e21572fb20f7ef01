/*
 * Builds connection settings for FTP, FTPS and SFTP steps, opens and logs in a client, checks SFTP
 * host keys against a local key file, and writes the connection's communication log. A step's
 * settings come from one of three sources: its parameters (with secrets passed through Decrypt) or
 * one of two binders (with values copied as given). Each source is turned into a ServerConstruct,
 * and GetFtpBase turns that into a logged-in FtpBase, writing the logon log and checking the host
 * key along the way. GetFtpClient and GetFtpServerSession either reuse a connection already stored
 * in Action.Sessions or open a new one this way. ReleaseFtpSession logs off only a connection that
 * the step opened itself.
 */
#region
using System;
using System.IO;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Runtime;
using AutoMate.Utilities.v10;
using AutoMate.Resources.Plugins.Ftp;
#endregion

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// Abstract base for FTP activity runtimes. The helpers report failures by throwing
    /// ActivityException with an FtpErrors code, so derived steps can let those exceptions
    /// propagate.
    /// </summary>
    public abstract class FtpRuntime : ActivityRuntime
    {
        #region Protected Methods

        /// <summary>
        ///     Creates a FTP.Server consturct from the received parameters
        /// </summary>
        protected ServerConstruct GetFtpServer(AmlParam p)
        {
            // Copies step parameters into a new ServerConstruct. The password, certificate
            // passphrase, key passphrase and proxy password go through Decrypt; the binder
            // overloads copy the same values unchanged.
            var ftpServer = new ServerConstruct();

            ftpServer.Host = p.GetString("SERVER", false);

            //Login
            var anonymousLogin = p.GetBoolean("ANONYMOUSLOGIN");
            // Anonymous logon ignores USERNAME and PASSWORD and sets both to the fixed anonymous
            // values below. For a named user with no PASSWORD key, Password keeps its
            // ServerConstruct default.
            if (!anonymousLogin)
            {
                ftpServer.Username = p.GetString("USERNAME", false);
                if (p.Has("PASSWORD"))
                {
                    ftpServer.Password = Decrypt(p.GetString("PASSWORD"));
                }
            }
            else
            {
                ftpServer.Username = "anonymous";
                ftpServer.Password = "guest@127.0.0.1";
            }

            // PORT defaults to 21 whatever TYPE is, so an SFTP step on another port needs PORT
            // set.
            ftpServer.Port = p.GetInt("PORT", 21);

            var ftpType = p.GetEnum<ConnectionType>("TYPE", ConnectionType.Ftp, false);
            ftpServer.ConnectionType = ftpType;
            var log = new LogConstruct();
            log.Debug = p.GetBoolean("DEBUG");
            // File logging turns on only when LOGFILE is present. The log directory is created
            // here, before any connection is opened, and a failure to create it becomes an
            // FTPFailed ActivityException.
            if (p.Has("LOGFILE"))
            {
                log.HasLog = true;
                log.LogFile = p.GetString("LOGFILE");
                log.OverwriteLog = p.GetBoolean("OVERWRITELOG", true);
                CreateLogFileDirectory(log.LogFile);
            }
            ftpServer.LogOptions = log;

            var timeOut = p.GetString("TIMEOUT", "30");
            var measure = p.GetEnum<Measure>("MEASURE", Measure.Seconds, false);
            // The timeout ends up in milliseconds, with 30000 as the default. Example: TIMEOUT "2"
            // with MEASURE Minutes gives 2*1000*60 = 120000. A measure other than seconds, minutes
            // or hours takes the number as milliseconds already. Convert.ToInt32 throws
            // FormatException for non-numeric text and OverflowException for text outside the int
            // range.
            var to = 30 * 1000;
            // If the text comes back empty, the 30000 default above is kept.
            if (!string.IsNullOrEmpty(timeOut))
            {
                if (measure == Measure.Seconds)
                {
                    to = Convert.ToInt32(timeOut) * 1000;
                }
                else if (measure == Measure.Minutes)
                {
                    to = Convert.ToInt32(timeOut) * 1000 * 60;
                }
                else if (measure == Measure.Hours)
                {
                    to = Convert.ToInt32(timeOut) * 1000 * 60 * 60;
                }
                else
                {
                    to = Convert.ToInt32(timeOut);
                }
            }
            ftpServer.Timeout = to;

            ftpServer.UploadBufferSize = p.GetInt("UPLOADBUFFERSIZE", 65536);

            if (p.Has("FTPOPTIONS"))
            {
                ftpServer.FtpOption = p.GetString("FTPOPTIONS");
            }

            ftpServer.SftpProtocolVersion = p.GetString("SFTPVERSIONS", "Sftp2,Sftp3,Sftp4");
            ftpServer.SftpAuthentication = p.GetString("SFTPAUTHTYPE", string.Empty);
            ftpServer.CipherSelection = p.GetEnum<SftpCipherSelection>("CIPHERSELECTION", SftpCipherSelection.Server, false);
            ftpServer.SftpMacAlgorithms = p.GetString("SSHMAC");
            ftpServer.SftpEncryptionAlgorithms = p.GetString("SSHENCRYPTION");
            ftpServer.SftpKeyExchangeAlgorithms = p.GetString("SSHKEYEXCHANGE");
            ftpServer.SftpPublicKeyAlgorithms = p.GetString("SSHPUBLICKEY");

            // Passive mode is read only for FTP and FTPS. For both SFTP types, PassiveMode keeps
            // its ServerConstruct default.
            if (ftpType != ConnectionType.SFPT_OverSSH && ftpType != ConnectionType.SFPT_OverSSHWithCL)
            {
                ftpServer.PassiveMode = p.GetBoolean("PASSIVEMODE");
            }

            ftpServer.UseCompression = p.GetBoolean("COMPRESSION");
            ftpServer.UseFips = p.GetBoolean("FIPS");

            // TLS settings are read only for the explicit and implicit FTPS types and are left at
            // their defaults otherwise.
            if (ftpType == ConnectionType.FTPS_ExplicitSSL || ftpType == ConnectionType.FTPS_ImplicitSSL)
            {
                ftpServer.EncryptDataChannel = p.GetBoolean("ENCRYPTDATACHANNEL");
                ftpServer.IgnoreServerCertificate = p.GetBoolean("IGNOREINVALIDCERTIFICATE");
                ftpServer.ClearCommandChannel = p.GetBoolean("CLEARCOMMANDCHANNEL");
                ftpServer.IsTumbleweed = p.GetBoolean("TUMBLEWEEDSERVER");
                // The parameters that are present override CERTIFICATESOURCE. The issuer test runs
                // second, so Store wins when both CERTIFICATE and CERTIFICATEISSUERID are given.
                // Any other source, such as the CurrentUserStore default with neither key, sets
                // neither issuer and serial nor path.
                var source = p.GetEnum<CertificateSource>("CERTIFICATESOURCE", CertificateSource.CurrentUserStore, false);
                if (p.Has("CERTIFICATE")) source = CertificateSource.File;
                if (p.Has("CERTIFICATEISSUERID")) source = CertificateSource.Store;
                ftpServer.CertSource = source;
                if (source == CertificateSource.Store)
                {
                    ftpServer.CertificateIssuer = p.GetString("CERTIFICATEISSUERID", false);
                    ftpServer.CertificateSerial = p.GetString("CERTIFICATESERIAL", false);
                }
                else if(source == CertificateSource.File)
                {
                    ftpServer.CertificatePath = p.GetString("CERTIFICATE", false);
                    if (p.Has("CERTIFICATEPASSPHRASE")) ftpServer.CertificatePassword = Decrypt(p.GetString("CERTIFICATEPASSPHRASE"));
                    ftpServer.CertificatePrivateKey = p.GetString("CERTIFICATEPRIVATEKEY");
                }
                ftpServer.TlsCipher = p.GetString("TLSCIPHER");
                ftpServer.TlsOption = p.GetString("TLSOPTIONS");
            }

            // Only the key-file SFTP type reads a private key file and its optional decrypted
            // passphrase.
            if (ftpType == ConnectionType.SFPT_OverSSHWithCL)
            {
                ftpServer.SftpPrivateKey = p.GetString("PRIVATEKEYFILE", false);
                if(p.Has("PASSPHRASE")) ftpServer.SftpKeyPassPhrase = Decrypt(p.GetString("PASSPHRASE"));
            }

            // The host-key policy applies to both SFTP types. With the IgnoreAll default,
            // CheckSftpHostKey does nothing; when SFTPHOSTKEY selects UseCustom,
            // SFTPHOSTKEYNOTFOUND (default AddToList) decides between recording and rejecting a
            // key.
            if (ftpType == ConnectionType.SFPT_OverSSHWithCL || ftpType == ConnectionType.SFPT_OverSSH)
            {
                ftpServer.HostKey = p.GetEnum<SftpHostKey>("SFTPHOSTKEY", SftpHostKey.IgnoreAll, false);
                ftpServer.ValidationOptions = p.GetEnum<SftpHostKeyValidateOptions>("SFTPHOSTKEYNOTFOUND", SftpHostKeyValidateOptions.AddToList, false);
            }

            //Proxy
            var proxy = new ProxyConstruct();
            // DefaultSettings copies the global proxy's host, port and credentials. It then
            // replaces Type with the global proxy type's name parsed into ProxyType, with HTTP
            // passed as the fallback, so the stored Type comes from the global setting.
            proxy.Type = p.GetEnum<ProxyType>("PROXYTYPE", ProxyType.DefaultSettings, false);
            if (proxy.Type == ProxyType.DefaultSettings)
            {
                proxy.Server = DefaultSettings.Proxy.Hostname;
                proxy.Port = DefaultSettings.Proxy.Port;
                proxy.Username = DefaultSettings.Proxy.Username;
                proxy.Password = DefaultSettings.Proxy.Password;
                proxy.Type =
                    StringUtilities.StringToEnum<ProxyType>(DefaultSettings.Proxy.Type.ToString(), ProxyType.HTTP);
            }
            else
            {
                // For an explicit proxy, the port defaults to 1028. Credentials are copied only
                // when both the user name and password keys exist; a user name alone is dropped.
                proxy.Server = p.GetString("PROXYSERVER");
                proxy.Port = p.GetInt("PROXYPORT", 1028);
                if (p.Has("PROXYUSERNAME") && p.Has("PROXYPASSWORD"))
                {
                    proxy.Username = p.GetString("PROXYUSERNAME");
                    proxy.Password = Decrypt(p.GetString("PROXYPASSWORD"));
                }
            }

            ftpServer.Proxy = proxy;
            return ftpServer;
        }

        /// <summary>
        /// Opens a logged-in client for the given settings: FtpClient for FTP and both FTPS types,
        /// SftpClient for every other ConnectionType. A login failure that is not already an
        /// ActivityException goes to GetFtpException, which always throws a mapped
        /// ActivityException; the exception filter lets ActivityException pass through unchanged.
        /// </summary>
        protected FtpBase GetFtpBase(ServerConstruct server)
        {
            FtpBase ftp = null;
            try
            {
                if (server.ConnectionType == ConnectionType.Ftp || server.ConnectionType == ConnectionType.FTPS_ImplicitSSL || server.ConnectionType == ConnectionType.FTPS_ExplicitSSL)
                {
                    ftp = new FtpClient(server);
                }
                else
                {
                    ftp = new SftpClient(server);
                }
                ftp.Login();
            }
            catch (Exception ex) when (!(ex is ActivityException))
            {
                GetFtpException(ex);
            }
            finally
            {
                // LogonLog runs in finally, so the communication captured during login is written
                // whether login succeeded or failed.
                LogonLog(ftp.Server.LogOptions); 
            }
            // The host-key check runs only once login has succeeded, and it reads ServerKey from
            // the same construct the client was built from. If the key is rejected, the connection
            // is logged off before the exception is rethrown, so a failed check does not leave a
            // session open.
            try
            {
                CheckSftpHostKey(server);
            }
            catch
            {
                ftp.Logoff();
                throw;
            }
            return ftp;
        }

        /// <summary>
        /// Acts only for SFTP servers whose HostKey is UseCustom; any other HostKey skips all
        /// checking. Known keys are lines of the form "host|port|key" in the file named by
        /// InfoManager.GetSftpHostKeyFilePath. A match is a plain substring test over the whole
        /// file content.
        /// </summary>
        private static void CheckSftpHostKey(ServerConstruct sftpServer)
        {
            if (sftpServer.IsSftp)
            {
                StreamReader streamReader = null;
                StreamWriter streamWriter = null;

                if (sftpServer.HostKey == SftpHostKey.UseCustom)
                {
                    // With GenerateException, the file must exist and already contain the exact
                    // entry. A missing file or a missing entry throws ValidateSftpHostKeyFailed.
                    // The file is only read on this path, never written.
                    if (sftpServer.ValidationOptions == SftpHostKeyValidateOptions.GenerateException)
                    {
                        try
                        {
                            var sftpKeyFilePath = InfoManager.GetSftpHostKeyFilePath();
                            if (File.Exists(sftpKeyFilePath))
                            {
                                streamReader = new StreamReader(new FileStream(sftpKeyFilePath, FileMode.Open, FileAccess.Read));
                                var content = streamReader.ReadToEnd();
                                var keyPair = $"{sftpServer.Host}|{sftpServer.Port}|{sftpServer.ServerKey}";
                                if (!content.Contains(keyPair))
                                {
                                    throw new ActivityException(FtpErrors.ValidateSftpHostKeyFailed, R.ErrorValidateSftpHostKey);
                                }
                            }
                            else
                            {
                                throw new ActivityException(FtpErrors.ValidateSftpHostKeyFailed, R.ErrorValidateSftpHostKey);
                            }
                        }
                        finally
                        {
                            if (streamReader != null) streamReader.Close();
                        }
                    }
                    else
                    {
                        // Every other ValidationOptions value, AddToList included, accepts the key
                        // and records it. The reader is closed before the append writer opens the
                        // same file. The entry is appended only when it is not already present;
                        // for example, host hostA, port 22 and key K adds "hostA|22|K" once, and
                        // later runs find it and write nothing.
                        try
                        {
                            var sftpKeyFilePath = InfoManager.GetSftpHostKeyFilePath();
                            var content = string.Empty;
                            if (File.Exists(sftpKeyFilePath))
                            {
                                try
                                {
                                    streamReader = new StreamReader(new FileStream(sftpKeyFilePath, FileMode.Open, FileAccess.Read));
                                    content = streamReader.ReadToEnd();
                                }
                                finally
                                {
                                    if (streamReader != null)
                                    {
                                        streamReader.Close();
                                    }
                                }

                                streamWriter = new StreamWriter(new FileStream(sftpKeyFilePath, FileMode.Append, FileAccess.Write));
                            }
                            else
                            {
                                // When there is no file yet, its directory is created first.
                                // Content stays empty, so the entry is always written to the new
                                // file.
                                Directory.CreateDirectory(Path.GetDirectoryName(sftpKeyFilePath));
                                streamWriter = new StreamWriter(new FileStream(sftpKeyFilePath, FileMode.Create, FileAccess.Write));
                            }

                            var keyPair = $"{sftpServer.Host}|{sftpServer.Port}|{sftpServer.ServerKey}";
                            if (!content.Contains(keyPair)) streamWriter.WriteLine(keyPair);
                        }
                        finally
                        {
                            if (streamWriter != null) streamWriter.Close();
                        }
                    }
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Maps a login exception to an ActivityException by searching the lower-cased message for
        /// known phrases in the order below; the first match wins. For example, "Login incorrect
        /// (530)" becomes UnAuthorized. Every path throws, so the method never returns normally.
        /// </summary>
        private void GetFtpException(Exception e)
        {
            string msg;
            if (!string.IsNullOrEmpty(e.Message))
                msg = e.Message.ToLower();
            else
                msg = string.Empty;

            if (msg.Contains("login or password incorrect (530)") || msg.Contains("authentication type [4] failed") || msg.Contains("authentication type [2] failed") || msg.Contains("login incorrect (530)"))
            {
                throw new ActivityException(FtpErrors.UnAuthorized, R.ErrorUnAuthorized);
            }

            if (msg.Contains("no connection could be made because the target machine actively refused it"))
            {
                throw new ActivityException(FtpErrors.ConnectionRefused, R.ErrorConnectionRefuse);
            }

            if (msg.Contains("timeout exceeded") || msg.Contains("connection timed out"))
            {
                throw new ActivityException(FtpErrors.ConnectionTimedOut, R.ErrorConnectionTimeout);
            }

            if (msg.Contains("a connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond") || msg.Contains("sftp component not connected"))
            {
                throw new ActivityException(FtpErrors.ConnectionInactiveOrFailed, R.ErrorCoundNotConnectToServer);
            }

            if (msg.Contains("unable to resolve hostname"))
            {
                throw new ActivityException(FtpErrors.HostCanNotBeResolved, R.ErrorDNSLookupFailure);
            }

            // A message that matches no phrase, including a null or empty one, becomes FTPFailed.
            // It carries e.Message in its original case, not the lower-cased copy used for
            // matching.
            throw new ActivityException(FtpErrors.FTPFailed, R.ErrorFtpFailed_f, e.Message);
        }


        #endregion

        /// <summary>
        /// Writes the logon entry: a separator, the local date and time, another separator, then
        /// the captured LogCommunication. OverwriteLog truncates the file through FileMode.Create;
        /// otherwise the entry is appended. Nothing is written unless HasLog is set, which happens
        /// only when a log file was given.
        /// </summary>
        protected void LogonLog(LogConstruct logConstruct)
        {
            if (logConstruct.HasLog)
            {
                FileStream fs = null;
                StreamWriter writer = null;
                try
                {
                    if (logConstruct.OverwriteLog)
                        fs = new FileStream(logConstruct.LogFile, FileMode.Create, FileAccess.Write);
                    else
                        fs = new FileStream(logConstruct.LogFile, FileMode.Append, FileAccess.Write);

                    writer = new StreamWriter(fs);
                    writer.WriteLine("------------------------------------------------------------------------");
                    writer.WriteLine("Date : " + DateTime.Now);
                    writer.WriteLine("------------------------------------------------------------------------");
                    writer.WriteLine(logConstruct.LogCommunication);
                }
                catch (Exception e)
                {
                    // If the log file is held open by another process, the message is only passed
                    // to Log and the step continues. Any other error becomes an FTPFailed
                    // ActivityException. The decision depends on the exception's message text.
                    if (e.Message.ToLower().Contains("because it is being used by another process"))
                    {
                        Log(e.Message);
                    }
                    else
                    {
                        throw new ActivityException(FtpErrors.FTPFailed, R.ErrorFtpFailed_f, e.Message);
                    }
                }
                finally
                {
                    // The writer is closed first so its buffered text is flushed to the stream.
                    // Closing a StreamWriter also closes its stream, and the second Close then has
                    // no effect.
                    if (writer != null) writer.Close();
                    if (fs != null) fs.Close();
                }
            }
        }

        /// <summary>
        /// Path.GetDirectoryName returns empty for a bare file name such as "ftp.log". In that case
        /// nothing is created and the file is opened relative to the working directory. A failure
        /// to create the directory is reported with the log file path and the exception message.
        /// </summary>
        private static void CreateLogFileDirectory(string logFile)
        {
            var directoryName = Path.GetDirectoryName(logFile);
            if (!string.IsNullOrEmpty(directoryName))
            {
                if (!Directory.Exists(directoryName))
                {
                    try
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    catch (Exception e)
                    {
                        throw new ActivityException(FtpErrors.FTPFailed, R.ErrorFtpFailed_f, string.Format(" Log file {0} - {1}", logFile, e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Appends the current LogCommunication with no header and never truncates, so OverwriteLog
        /// takes effect only in LogonLog. A log file held by another process is handled the same
        /// way as there.
        /// </summary>
        protected void WriteLog(LogConstruct logConstruct)
        {
            if (logConstruct.HasLog)
            {
                FileStream fs = null;
                StreamWriter writer = null;
                try
                {
                    fs = new FileStream(logConstruct.LogFile, FileMode.Append, FileAccess.Write);
                    writer = new StreamWriter(fs);
                    writer.WriteLine(logConstruct.LogCommunication);
                }
                catch (Exception e)
                {
                    if (e.Message.ToLower().Contains("because it is being used by another process"))
                    {
                        Log(e.Message);
                    }
                    else
                    {
                        throw new ActivityException(FtpErrors.FTPFailed, R.ErrorFtpFailed_f, e.Message);
                    }
                }
                finally
                {
                    if (writer != null) writer.Close();
                    if (fs != null) fs.Close();
                }
            }
        }

        /// <summary>
        /// A provider other than Custom returns the open connection stored in Action.Sessions under
        /// the step's session name, and nothing new is opened. Custom builds settings from the
        /// step's parameters and opens a new logged-in connection through GetFtpBase.
        /// </summary>
        protected FtpBase GetFtpClient(AmlParam p)
        {
            return !IsCustomConnection(p) 
                ? (FtpBase)Action.Sessions[GetSessionName(p)] 
                : GetFtpBase(GetFtpServer(p));
        }

        /// <summary>
        /// Provider.Custom is the fallback passed to StringToEnum. The step counts as custom only
        /// when the parsed PROVIDER value equals Custom; any other value means a named session.
        /// </summary>
        protected bool IsCustomConnection(AmlParam p)
        {
            var providerString = p.GetString("PROVIDER");
            var provide = StringUtilities.StringToEnum(providerString, Provider.Custom);
            return provide == Provider.Custom;
        }

        /// <summary>
        /// Gives the named session when the task has it open, else a new connection from the binder's own settings.
        /// </summary>
        protected FtpBase GetFtpServerSession(SessionBinder binder, string sessionName, out string host, out bool isNewConnection)
        {
            // A connection is new when the name is null or empty or is not a key in
            // Action.Sessions. Callers pass isNewConnection on to ReleaseFtpSession, so only
            // connections opened here get logged off.
            isNewConnection = string.IsNullOrEmpty(sessionName) || !Action.Sessions.ContainsKey(sessionName);
            var ftp = isNewConnection ? GetFtpBase(GetFtpServer(binder)) : (FtpBase)Action.Sessions[sessionName];
            // Clears the captured communication text for both new and reused connections. For a
            // new connection, LogonLog has already written the login exchange, so a later WriteLog
            // records only this step's traffic.
            ftp.Server.LogOptions.LogCommunication = string.Empty;
            host = ftp.Server.Host;
            return ftp;
        }

        /// <summary>
        /// Logs off a connection that the step opened itself; a session stays open.
        /// </summary>
        protected void ReleaseFtpSession(FtpBase ftp, bool isNewConnection)
        {
            if (isNewConnection) ftp.Logoff();
        }

        /// <summary>
        /// Create a new FTP server.
        /// </summary>
        protected ServerConstruct GetFtpServer(LogonBinder binder)
        {
            // Builds the same settings from a LogonBinder. Values are copied as they are, with no
            // Decrypt, and an empty string counts as absent where the parameter overload tests for
            // a key. Port and upload buffer size come straight from the binder, with no defaults
            // applied here.
            var ftpServer = new ServerConstruct();
            ftpServer.Host = binder.RHost;

            //Login
            var anonymousLogin = binder.IsAnonymouseLogon;
            if (!anonymousLogin)
            {
                ftpServer.Username = binder.RUserName;
                if (!string.IsNullOrEmpty(binder.ServerPassword))
                {
                    ftpServer.Password = binder.ServerPassword;
                }
            }
            else
            {
                ftpServer.Username = "anonymous";
                ftpServer.Password = "guest@127.0.0.1";
            }

            ftpServer.Port = binder.RPort;

            var ftpType = binder.ConnectionType;
            ftpServer.ConnectionType = ftpType;
            var log = new LogConstruct();
            log.Debug = binder.Debug;
            // An empty LogFile leaves file logging off, and no directory is created.
            if (!string.IsNullOrEmpty(binder.LogFile))
            {
                log.HasLog = true;
                log.LogFile = binder.LogFile;
                log.OverwriteLog = binder.IsLogfileOverwrite;
                CreateLogFileDirectory(log.LogFile);
            }
            ftpServer.LogOptions = log;

            var timeOut = binder.TimeOut;
            var measure = binder.Measure;
            var to = 30 * 1000;
            // The conversion is the same as in the parameter overload; an empty TimeOut keeps
            // 30000 ms.
            if (!string.IsNullOrEmpty(timeOut))
            {
                if (measure == Measure.Seconds)
                {
                    to = Convert.ToInt32(timeOut) * 1000;
                }
                else if (measure == Measure.Minutes)
                {
                    to = Convert.ToInt32(timeOut) * 1000 * 60;
                }
                else if (measure == Measure.Hours)
                {
                    to = Convert.ToInt32(timeOut) * 1000 * 60 * 60;
                }
                else
                {
                    to = Convert.ToInt32(timeOut);
                }
            }
            ftpServer.Timeout = to;

            ftpServer.UploadBufferSize = binder.RUploadBufferSize;

            if (!string.IsNullOrEmpty(binder.FTPOptions))
            {
                ftpServer.FtpOption = binder.FTPOptions;
            }

            ftpServer.SftpProtocolVersion = binder.SFTPVersions;
            ftpServer.SftpAuthentication = binder.AuthType;
            ftpServer.CipherSelection = binder.SftpCipherSelection;
            ftpServer.SftpMacAlgorithms = binder.MACAlgo;
            ftpServer.SftpEncryptionAlgorithms = binder.EncryptAlgo;
            ftpServer.SftpKeyExchangeAlgorithms = binder.KeyExchangeAlgo;
            ftpServer.SftpPublicKeyAlgorithms = binder.PublicKeyAlgo;

            if (ftpType != ConnectionType.SFPT_OverSSH && ftpType != ConnectionType.SFPT_OverSSHWithCL)
            {
                ftpServer.PassiveMode = binder.IsPassiveMode;
            }

            ftpServer.UseCompression = binder.IsCompression;
            ftpServer.UseFips = binder.IsFIPSMode;


            if (ftpType == ConnectionType.FTPS_ExplicitSSL || ftpType == ConnectionType.FTPS_ImplicitSSL)
            {
                ftpServer.EncryptDataChannel = binder.IsEncryptDataChannel;
                ftpServer.IgnoreServerCertificate = binder.IsIgnoreCertificate;
                ftpServer.ClearCommandChannel = binder.IsClearCommandChannel;
                ftpServer.IsTumbleweed = binder.IsEnableTumbleweed;
                // A certificate file or issuer given in the binder overrides CertificateSource.
                // The issuer test runs second, so Store wins when both are filled.
                var source = binder.CertificateSource;
                if (!string.IsNullOrEmpty(binder.CertificateFile)) source = CertificateSource.File;
                if (!string.IsNullOrEmpty(binder.CertificateIssuer)) source = CertificateSource.Store;
                ftpServer.CertSource = source;
                if (source == CertificateSource.Store)
                {
                    ftpServer.CertificateIssuer = binder.CertificateIssuer;
                    ftpServer.CertificateSerial = binder.CertificateSerialNumber;
                }
                else if(source == CertificateSource.File)
                {
                    ftpServer.CertificatePath = binder.CertificateFile;
                    if (!string.IsNullOrEmpty(binder.CertificatePassphrase)) ftpServer.CertificatePassword = binder.CertificatePassphrase;
                    ftpServer.CertificatePrivateKey = binder.PrivateKey;
                }
                ftpServer.TlsCipher = binder.TLSCiphers;
                ftpServer.TlsOption = binder.TLSOptions;
                // Only the binder overloads set SSLProtocolVersion.
                ftpServer.SSLProtocolVersion = binder.SSLVersion;
            }

            if (ftpType == ConnectionType.SFPT_OverSSHWithCL)
            {
                ftpServer.SftpPrivateKey = binder.PrivateKeyFile;
                if (!string.IsNullOrEmpty(binder.SFTPKeyPassphrase)) ftpServer.SftpKeyPassPhrase = binder.SFTPKeyPassphrase;
            }

            if (ftpType == ConnectionType.SFPT_OverSSHWithCL || ftpType == ConnectionType.SFPT_OverSSH)
            {
                // IsValidateSFTP selects UseCustom, so CheckSftpHostKey consults the key file, or
                // IgnoreAll, so it does nothing. ValidationOptions is copied for both SFTP types
                // either way.
                if (binder.IsValidateSFTP)
                {
                    ftpServer.HostKey = SftpHostKey.UseCustom;
                        
                }
                else
                {
                     ftpServer.HostKey = SftpHostKey.IgnoreAll;
                }
                ftpServer.ValidationOptions = binder.SftpHostKeyValidateOptions;
            }

            //Proxy
            var proxy = new ProxyConstruct();
            // DefaultSettings resolves to the global proxy exactly as in the parameter overload.
            // An explicit proxy takes its port from the binder, with no 1028 default.
            proxy.Type = binder.ProxyType;
            if (proxy.Type == ProxyType.DefaultSettings)
            {
                proxy.Server = DefaultSettings.Proxy.Hostname;
                proxy.Port = DefaultSettings.Proxy.Port;
                proxy.Username = DefaultSettings.Proxy.Username;
                proxy.Password = DefaultSettings.Proxy.Password;
                proxy.Type =
                    StringUtilities.StringToEnum<ProxyType>(DefaultSettings.Proxy.Type.ToString(), ProxyType.HTTP);
            }
            else
            {
                proxy.Server = binder.ProxyServer;
                proxy.Port = binder.RProxyPort;
                // Proxy credentials are copied only when both the user name and password are
                // non-empty.
                if (!string.IsNullOrEmpty(binder.ProxyUserName) && !string.IsNullOrEmpty(binder.ProxyPassword))
                {
                    proxy.Username = binder.ProxyUserName;
                    proxy.Password = binder.ProxyPassword;
                }
            }

            ftpServer.Proxy = proxy;
            return ftpServer;
        }
        /// <summary>
        /// Create a new FTP server.
        /// </summary>
        protected ServerConstruct GetFtpServer(SessionBinder binder)
        {
            // Mirrors the LogonBinder overload member for member and is used by
            // GetFtpServerSession for new connections. Both overloads read same-named members, so
            // a setting added to one needs the matching line in the other for sessions and logons
            // to connect alike.
            var ftpServer = new ServerConstruct();
            ftpServer.Host = binder.RHost;

            //Login
            var anonymousLogin = binder.IsAnonymouseLogon;
            if (!anonymousLogin)
            {
                ftpServer.Username = binder.RUserName;
                if (!string.IsNullOrEmpty(binder.ServerPassword))
                {
                    ftpServer.Password = binder.ServerPassword;
                }
            }
            else
            {
                ftpServer.Username = "anonymous";
                ftpServer.Password = "guest@127.0.0.1";
            }

            ftpServer.Port = binder.RPort;

            var ftpType = binder.ConnectionType;
            ftpServer.ConnectionType = ftpType;
            var log = new LogConstruct();
            log.Debug = binder.Debug;
            if (!string.IsNullOrEmpty(binder.LogFile))
            {
                log.HasLog = true;
                log.LogFile = binder.LogFile;
                log.OverwriteLog = binder.IsLogfileOverwrite;
                CreateLogFileDirectory(log.LogFile);
            }
            ftpServer.LogOptions = log;

            var timeOut = binder.TimeOut;
            var measure = binder.Measure;
            // Example: TimeOut "1" with Measure Hours gives 1*1000*60*60 = 3600000 ms.
            var to = 30 * 1000;
            if (!string.IsNullOrEmpty(timeOut))
            {
                if (measure == Measure.Seconds)
                {
                    to = Convert.ToInt32(timeOut) * 1000;
                }
                else if (measure == Measure.Minutes)
                {
                    to = Convert.ToInt32(timeOut) * 1000 * 60;
                }
                else if (measure == Measure.Hours)
                {
                    to = Convert.ToInt32(timeOut) * 1000 * 60 * 60;
                }
                else
                {
                    to = Convert.ToInt32(timeOut);
                }
            }
            ftpServer.Timeout = to;

            ftpServer.UploadBufferSize = binder.RUploadBufferSize;

            if (!string.IsNullOrEmpty(binder.FTPOptions))
            {
                ftpServer.FtpOption = binder.FTPOptions;
            }

            ftpServer.SftpProtocolVersion = binder.SFTPVersions;
            ftpServer.SftpAuthentication = binder.AuthType;
            ftpServer.CipherSelection = binder.SftpCipherSelection;
            ftpServer.SftpMacAlgorithms = binder.MACAlgo;
            ftpServer.SftpEncryptionAlgorithms = binder.EncryptAlgo;
            ftpServer.SftpKeyExchangeAlgorithms = binder.KeyExchangeAlgo;
            ftpServer.SftpPublicKeyAlgorithms = binder.PublicKeyAlgo;

            if (ftpType != ConnectionType.SFPT_OverSSH && ftpType != ConnectionType.SFPT_OverSSHWithCL)
            {
                ftpServer.PassiveMode = binder.IsPassiveMode;
            }

            ftpServer.UseCompression = binder.IsCompression;
            ftpServer.UseFips = binder.IsFIPSMode;


            // As in the other overloads, TLS settings and the certificate source apply only to the
            // two FTPS types.
            if (ftpType == ConnectionType.FTPS_ExplicitSSL || ftpType == ConnectionType.FTPS_ImplicitSSL)
            {
                ftpServer.EncryptDataChannel = binder.IsEncryptDataChannel;
                ftpServer.IgnoreServerCertificate = binder.IsIgnoreCertificate;
                ftpServer.ClearCommandChannel = binder.IsClearCommandChannel;
                ftpServer.IsTumbleweed = binder.IsEnableTumbleweed;
                var source = binder.CertificateSource;
                if (!string.IsNullOrEmpty(binder.CertificateFile)) source = CertificateSource.File;
                if (!string.IsNullOrEmpty(binder.CertificateIssuer)) source = CertificateSource.Store;
                ftpServer.CertSource = source;
                if (source == CertificateSource.Store)
                {
                    ftpServer.CertificateIssuer = binder.CertificateIssuer;
                    ftpServer.CertificateSerial = binder.CertificateSerialNumber;
                }
                else if(source == CertificateSource.File)
                {
                    ftpServer.CertificatePath = binder.CertificateFile;
                    if (!string.IsNullOrEmpty(binder.CertificatePassphrase)) ftpServer.CertificatePassword = binder.CertificatePassphrase;
                    ftpServer.CertificatePrivateKey = binder.PrivateKey;
                }
                ftpServer.TlsCipher = binder.TLSCiphers;
                ftpServer.TlsOption = binder.TLSOptions;
                ftpServer.SSLProtocolVersion = binder.SSLVersion;
            }

            if (ftpType == ConnectionType.SFPT_OverSSHWithCL)
            {
                ftpServer.SftpPrivateKey = binder.PrivateKeyFile;
                if (!string.IsNullOrEmpty(binder.SFTPKeyPassphrase)) ftpServer.SftpKeyPassPhrase = binder.SFTPKeyPassphrase;
            }

            // Validation uses the same mapping as the LogonBinder overload: IsValidateSFTP selects
            // UseCustom, otherwise IgnoreAll.
            if (ftpType == ConnectionType.SFPT_OverSSHWithCL || ftpType == ConnectionType.SFPT_OverSSH)
            {
                if (binder.IsValidateSFTP)
                {
                    ftpServer.HostKey = SftpHostKey.UseCustom;
                        
                }
                else
                {
                     ftpServer.HostKey = SftpHostKey.IgnoreAll;
                }
                ftpServer.ValidationOptions = binder.SftpHostKeyValidateOptions;
            }

            //Proxy
            var proxy = new ProxyConstruct();
            proxy.Type = binder.ProxyType;
            if (proxy.Type == ProxyType.DefaultSettings)
            {
                proxy.Server = DefaultSettings.Proxy.Hostname;
                proxy.Port = DefaultSettings.Proxy.Port;
                proxy.Username = DefaultSettings.Proxy.Username;
                proxy.Password = DefaultSettings.Proxy.Password;
                proxy.Type =
                    StringUtilities.StringToEnum<ProxyType>(DefaultSettings.Proxy.Type.ToString(), ProxyType.HTTP);
            }
            else
            {
                proxy.Server = binder.ProxyServer;
                proxy.Port = binder.RProxyPort;
                if (!string.IsNullOrEmpty(binder.ProxyUserName) && !string.IsNullOrEmpty(binder.ProxyPassword))
                {
                    proxy.Username = binder.ProxyUserName;
                    proxy.Password = binder.ProxyPassword;
                }
            }

            ftpServer.Proxy = proxy;
            return ftpServer;
        }
    }
}

/*
 * Connects to an SFTP server through SSH.NET and carries out the FtpBase operations of folders,
 * files and transfers over that one session. Login must run first: it builds the connection,
 * checks the host key and sets Server.RootDirectory and Server.CurrentDirectory. Every later path
 * goes through Resolve, which reads Server.CurrentDirectory, and ChangeFolder is the only member
 * that moves that folder after login. Operations that have no SFTP counterpart either do nothing
 * or throw NotSupportedException. AdjustFileTimes sets a flag that later uploads and downloads
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using SshSftpClient = Renci.SshNet.SftpClient;

namespace AutoMate.Plugins.Ftp.Core
{
    /// <summary>
    ///     A connection to an SFTP server, over SSH.NET. The working folder lives in Server.CurrentDirectory.
    /// </summary>
    public class SftpClient : FtpBase
    {
        private SshSftpClient client;
        private bool adjustFileTimes;

        public SftpClient(ServerConstruct server) : base(server)
        {
        }

        #region Connection

        public override void Login()
        {
            // The private key is used only for the SFPT_OverSSHWithCL connection type; every other
            // type logs on with the password, and a null password is sent as an empty one.
            AuthenticationMethod method = Server.ConnectionType == ConnectionType.SFPT_OverSSHWithCL
                ? new PrivateKeyAuthenticationMethod(Server.Username, new PrivateKeyFile(Server.SftpPrivateKey, Server.SftpKeyPassPhrase))
                : new PasswordAuthenticationMethod(Server.Username, Server.Password ?? string.Empty);
            var proxy = Server.Proxy;
            // There is no proxy when none is set or its server is empty, and any proxy type other
            // than HTTP, SOCKS4 or SOCKS5 also connects directly.
            var proxyType = proxy == null || string.IsNullOrEmpty(proxy.Server) ? ProxyTypes.None
                : proxy.Type == ProxyType.HTTP ? ProxyTypes.Http
                : proxy.Type == ProxyType.SOCKS4 ? ProxyTypes.Socks4
                : proxy.Type == ProxyType.SOCKS5 ? ProxyTypes.Socks5 : ProxyTypes.None;
            var info = proxyType == ProxyTypes.None
                ? new ConnectionInfo(Server.Host, Server.Port, Server.Username, method)
                : new ConnectionInfo(Server.Host, Server.Port, Server.Username, proxyType, proxy.Server, proxy.Port, proxy.Username, proxy.Password, method);
            // A timeout of zero or less keeps SSH.NET's default.
            if (Server.Timeout > 0) info.Timeout = TimeSpan.FromMilliseconds(Server.Timeout);
            // Unless the server may choose, each offered algorithm list is cut down to the names
            // the user configured.
            if (Server.CipherSelection != SftpCipherSelection.Server)
            {
                Narrow(info.Encryptions, Server.SftpEncryptionAlgorithms);
                Narrow(info.HmacAlgorithms, Server.SftpMacAlgorithms);
                Narrow(info.KeyExchangeAlgorithms, Server.SftpKeyExchangeAlgorithms);
                Narrow(info.HostKeyAlgorithms, Server.SftpPublicKeyAlgorithms);
            }
            client = new SshSftpClient(info);
            var trusted = true;
            client.HostKeyReceived += (sender, e) =>
            {
                // The handler runs during Connect, so the SHA-256 fingerprint is stored before
                // IsTrustedHostKey reads it. A refused key is remembered in trusted so the catch
                // below can report it.
                Server.ServerKey = e.FingerPrintSHA256;
                e.CanTrust = trusted = IsTrustedHostKey();
            };
            try
            {
                client.Connect();
            }
            catch (Exception e)
            {
                // A refused host key makes Connect fail, and this is reported as a host-key error
                // rather than a logon error; an authentication exception is flagged so LoginError
                // can tell it from other connection failures.
                if (!trusted) throw new ActivityException(FtpErrors.ValidateSftpHostKeyFailed, R.ErrorValidateSftpHostKey);
                throw LoginError(e, e is SshAuthenticationException);
            }
            // Both folders start at the server's own starting folder, so relative paths resolve
            // against it until ChangeFolder moves it.
            Server.RootDirectory = Server.CurrentDirectory = client.WorkingDirectory;
            AppendLog($"Connected to {Server.Host}:{Server.Port} as {Server.Username}; host key {Server.ServerKey}");
        }

        /// <summary>
        ///     Whether to log on to a server with the host key it showed: always when host keys are ignored; else when the
        ///     known-keys file holds the key for the host and port, or holds no key for them and new keys go into the list.
        /// </summary>
        private bool IsTrustedHostKey()
        {
            // Only the UseCustom setting checks keys; every other setting accepts any key.
            if (Server.HostKey != SftpHostKey.UseCustom) return true;
            var path = InfoManager.GetSftpHostKeyFilePath();
            var known = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
            // Each line of the file is read as "host|port|key". For host h on port 22, a line
            // "h|22|" followed by the fingerprint is a match. With AddToList, a host that has no
            // line at all is also accepted.
            var host = $"{Server.Host}|{Server.Port}|";
            return known.Contains(host + Server.ServerKey)
                || Server.ValidationOptions == SftpHostKeyValidateOptions.AddToList && !known.Any(line => line.StartsWith(host));
        }

        /// <summary>Keeps only the algorithms of a comma-separated list, when the list names any.</summary>
        private static void Narrow<T>(IDictionary<string, T> algorithms, string names)
        {
            // An empty list leaves the server defaults untouched.
            if (string.IsNullOrEmpty(names)) return;
            // Names are trimmed, so "aes128-ctr, aes256-ctr" works, but they are matched
            // case-sensitively. If no name matches, every algorithm of that kind is removed.
            var wanted = names.Split(',').Select(n => n.Trim()).ToList();
            // The keys are copied with ToList before the loop so the dictionary is not changed
            // while it is being enumerated.
            foreach (var name in algorithms.Keys.Where(k => !wanted.Contains(k)).ToList()) algorithms.Remove(name);
        }

        public override void Logoff()
        {
            client.Disconnect();
            client.Dispose();
            AppendLog("Disconnected");
        }

        public override void SetCCC()
        {
            // SFTP has no clear command channel.
        }

        public override object GetRawFtp()
        {
            return client;
        }

        /// <summary>Does nothing for an empty command; SFTP has no raw FTP commands.</summary>
        public override void SendCommand(string command)
        {
            // An empty command is ignored, so callers that pass nothing do not fail.
            if (string.IsNullOrEmpty(command)) return;
            throw new NotSupportedException("The FTP command " + command + " cannot be sent over SFTP.");
        }

        public override void SetTransferType(string type)
        {
            // SFTP transfers are always binary.
        }

        #endregion

        #region Folders and files

        /// <summary>A path against the working folder.</summary>
        private string Resolve(string path)
        {
            // An empty path means the working folder itself.
            if (string.IsNullOrEmpty(path)) return Server.CurrentDirectory;
            // Trailing slashes are dropped, except for the root "/".
            if (path.Length > 1) path = path.TrimEnd('/');
            if (path.StartsWith("/")) return path;
            // A relative path is joined to the working folder. For example, with a working folder
            // of "/home/u/", "data/" becomes "/home/u/data".
            return Server.CurrentDirectory.TrimEnd('/') + "/" + path;
        }

        public override string GetWorkingDirectory()
        {
            return Server.CurrentDirectory;
        }

        public override void ChangeFolder(string path)
        {
            client.ChangeDirectory(Resolve(path));
            // The server's own form of the new folder is stored, not the string that was resolved.
            Server.CurrentDirectory = client.WorkingDirectory;
            AppendLog("CD " + Server.CurrentDirectory);
        }

        public override void CreateFolder(string path)
        {
            var folder = string.Empty;
            // Each missing folder is created in turn, from the root down. For "/a/b", "/a" is
            // checked and created first, then "/a/b".
            foreach (var part in Resolve(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                folder += "/" + part;
                if (!DirExist(folder)) BaseCreateFolder(folder);
            }
        }

        public override void BaseCreateFolder(string path)
        {
            var folder = Resolve(path);
            AppendLog("MKDIR " + folder);
            client.CreateDirectory(folder);
        }

        public override void RemoveFolder(string path)
        {
            // The folder is emptied depth-first, because DeleteDirectory removes only empty
            // folders. ListFolder leaves out "." and "..", which keeps the recursion from looping.
            foreach (var entry in ListFolder(path))
            {
                if (entry.IsDirectory) RemoveFolder(entry.FullName);
                else DeleteFile(entry.FullName);
            }
            BaseRemoveFolder(path);
        }

        public override void BaseRemoveFolder(string path)
        {
            var folder = Resolve(path);
            AppendLog("RMDIR " + folder);
            client.DeleteDirectory(folder);
        }

        public override void Rename(string oldPath, string newPath)
        {
            string from = Resolve(oldPath), to = Resolve(newPath);
            AppendLog("RENAME " + from + " " + to);
            client.RenameFile(from, to);
        }

        public override bool FileExist(string path)
        {
            return Exists(path, false);
        }

        public override bool DirExist(string path)
        {
            return Exists(path, true);
        }

        /// <summary>True when the path is there and is a folder (or a file, when not asked for a folder).</summary>
        private bool Exists(string path, bool folder)
        {
            try
            {
                // Only a not-found error gives false; any other error is thrown. When a file is
                // asked for, any entry that is not a folder counts.
                return client.GetAttributes(Resolve(path)).IsDirectory == folder;
            }
            catch (SftpPathNotFoundException)
            {
                return false;
            }
        }

        public override FileConstruct GetRemoteFileInfo(string path)
        {
            return ToFileConstruct(client.Get(Resolve(path)));
        }

        public override void SetFileDateTime(string path, DateTime time)
        {
            client.SetLastWriteTime(Resolve(path), time);
        }

        /// <summary>SFTP has no hash command.</summary>
        public override string GetFileChecksum(string path, string type)
        {
            return string.Empty;
        }

        protected override void DeleteFile(string path)
        {
            var file = Resolve(path);
            AppendLog("RM " + file);
            client.DeleteFile(file);
        }

        protected override List<FileConstruct> ListFolder(string folder)
        {
            folder = Resolve(folder);
            AppendLog("LS " + folder);
            // The "." and ".." entries are dropped so that callers, such as RemoveFolder, see only
            // real entries.
            return client.ListDirectory(folder).Where(f => f.Name != "." && f.Name != "..")
                .Select(ToFileConstruct).ToList();
        }

        private static FileConstruct ToFileConstruct(ISftpFile file)
        {
            var a = file.Attributes;
            return new FileConstruct
            {
                Name = file.Name,
                FullName = file.FullName,
                Size = a.Size,
                ModifiedDate = a.LastWriteTime,
                IsDirectory = a.IsDirectory,
                Attribute = $"{Mode(a.OwnerCanRead, a.OwnerCanWrite, a.OwnerCanExecute)}{Mode(a.GroupCanRead, a.GroupCanWrite, a.GroupCanExecute)}{Mode(a.OthersCanRead, a.OthersCanWrite, a.OthersCanExecute)}"
            };
        }

        private static int Mode(bool read, bool write, bool execute)
        {
            // Read, write and execute add 4, 2 and 1, so each digit falls between 0 and 7.
            return (read ? 4 : 0) + (write ? 2 : 0) + (execute ? 1 : 0);
        }

        #endregion

        #region Transfers

        public override void Upload(string localFile, string remoteFile, string mode, TransferOptions option)
        {
            var remote = Resolve(remoteFile);
            AppendLog("PUT " + localFile + " " + remote);
            // With DoNotTransfer, an existing remote file is left as it is.
            if (option == TransferOptions.DoNotTransfer && client.Exists(remote)) return;
            using (var source = File.OpenRead(localFile))
            {
                if (option == TransferOptions.ResumeDownload && client.Exists(remote))
                {
                    using (var target = client.Open(remote, FileMode.Append, FileAccess.Write))
                    {
                        // The local file skips as many bytes as the remote stream's position
                        // reports, at most its whole length, and only the rest is copied.
                        source.Seek(Math.Min(target.Position, source.Length), SeekOrigin.Begin);
                        source.CopyTo(target);
                    }
                }
                else
                {
                    // A normal upload replaces any remote file.
                    client.UploadFile(source, remote, true);
                }
            }
            // When times are adjusted, the remote file takes the local file's UTC write time once
            // the copy is finished.
            if (adjustFileTimes) client.SetLastWriteTimeUtc(remote, File.GetLastWriteTimeUtc(localFile));
        }

        public override void Download(string remoteFile, string localFile, string mode, TransferOptions option)
        {
            var remote = Resolve(remoteFile);
            AppendLog("GET " + remote + " " + localFile);
            if (option == TransferOptions.DoNotTransfer && File.Exists(localFile)) return;
            var resume = option == TransferOptions.ResumeDownload;
            // Append puts the local stream at the end of the existing file, while Create empties
            // it and starts at zero. The local position therefore tells how many remote bytes are
            // already present.
            using (var target = new FileStream(localFile, resume ? FileMode.Append : FileMode.Create, FileAccess.Write))
            using (var source = client.OpenRead(remote))
            {
                // For example, with a 1000-byte local file and a 5000-byte remote file, reading
                // starts at 1000 and the other 4000 bytes are appended. A longer local file is
                // capped at the remote length, so nothing is copied.
                source.Seek(Math.Min(target.Position, source.Length), SeekOrigin.Begin);
                source.CopyTo(target);
            }
            if (adjustFileTimes) File.SetLastWriteTimeUtc(localFile, client.GetLastWriteTimeUtc(remote));
        }

        public override void AdjustFileTimes(bool adjust)
        {
            adjustFileTimes = adjust;
        }

        public override void UploadToAnotherServer(string sourceFile, string destinationFile, string mode, object destination)
        {
            throw new NotSupportedException("FXP copies between FTP servers; an SFTP session cannot take part in it.");
        }

        #endregion
    }
}

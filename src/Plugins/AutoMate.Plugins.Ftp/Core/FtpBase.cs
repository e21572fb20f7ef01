using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Utilities.v10.Filter;
using FilterConstruct = AutoMate.Plugins.Ftp.Constructs.FilterConstruct;
using RuntimeUtilities = AutoMate.Plugins.Ftp.Runtime.Utilities;

namespace AutoMate.Plugins.Ftp.Core
{
    /// <summary>
    ///     A connection to an FTP, FTPS or SFTP server: what every activity calls.
    /// </summary>
    public abstract class FtpBase
    {
        protected FtpBase(ServerConstruct server)
        {
            Server = server;
        }

        /// <summary>The settings the connection was made from.</summary>
        public ServerConstruct Server { get; }

        #region Connection

        public abstract void Login();

        public abstract void Logoff();

        /// <summary>Clears the command channel of an FTPS connection.</summary>
        public abstract void SetCCC();

        /// <summary>The connection to hand to another session's UploadToAnotherServer.</summary>
        public abstract object GetRawFtp();

        /// <summary>Sends a raw command; its reply goes into LogOptions.Response.</summary>
        public abstract void SendCommand(string command);

        /// <summary>"ascii" or "binary".</summary>
        public abstract void SetTransferType(string type);

        #endregion

        #region Folders and files

        public abstract string GetWorkingDirectory();

        public abstract void ChangeFolder(string path);

        /// <summary>Creates a folder and its missing parents.</summary>
        public abstract void CreateFolder(string path);

        /// <summary>Creates one folder, as MKD does.</summary>
        public abstract void BaseCreateFolder(string path);

        /// <summary>Removes a folder with all it holds.</summary>
        public abstract void RemoveFolder(string path);

        /// <summary>Removes one empty folder, as RMD does.</summary>
        public abstract void BaseRemoveFolder(string path);

        public abstract void Rename(string oldPath, string newPath);

        public abstract bool FileExist(string path);

        public abstract bool DirExist(string path);

        public abstract FileConstruct GetRemoteFileInfo(string path);

        public abstract void SetFileDateTime(string path, DateTime time);

        /// <summary>The server's hash of a file as hex; empty when the server has none.</summary>
        public abstract string GetFileChecksum(string path, string type);

        protected abstract void DeleteFile(string path);

        /// <summary>The files and folders in a folder, with their full names.</summary>
        protected abstract List<FileConstruct> ListFolder(string folder);

        /// <summary>
        ///     Deletes a file. The text may hold a second line with an FTPTraversalMode: STF_FILE_AND_EMPTY_FOLDER also
        ///     removes the file's folder when the file was the last thing in it.
        /// </summary>
        public void DeleteFiles(string paths)
        {
            var lines = paths.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            DeleteFile(lines[0]);
            if (lines.Length > 1 && lines[1] == FTPTraversalMode.STF_FILE_AND_EMPTY_FOLDER.ToString())
            {
                var folder = RuntimeUtilities.GetDirectoryName(lines[0]);
                if (folder.Length > 1 && ListFolder(folder).Count == 0) BaseRemoveFolder(folder);
            }
        }

        #endregion

        #region Transfers

        /// <summary>Mode: "Binary", "Ascii" or empty for the current type. ResumeDownload continues a partial target.</summary>
        public abstract void Upload(string localFile, string remoteFile, string mode, TransferOptions option);

        /// <summary>Mode: "Binary", "Ascii" or empty for the current type. ResumeDownload continues a partial target.</summary>
        public abstract void Download(string remoteFile, string localFile, string mode, TransferOptions option);

        /// <summary>When on, transfers give the target the source's modified time.</summary>
        public abstract void AdjustFileTimes(bool adjust);

        /// <summary>Copies a file from this server straight to another session's server (FXP).</summary>
        public abstract void UploadToAnotherServer(string sourceFile, string destinationFile, string mode, object destination);

        #endregion

        #region Listings

        /// <summary>
        ///     The entries that a path selects: "folder/mask" or "folder/mask|mask2", filtered by exclude mask or regular
        ///     expression, dates, sub-folders and kind (files, folders or both).
        /// </summary>
        public List<FileConstruct> GetRemoteFileList(string path, FilterConstruct filter)
        {
            var parts = path.Split('|');
            var folder = RuntimeUtilities.GetDirectoryName(parts[0]);
            var masks = new List<string> { RuntimeUtilities.GetFileName(parts[0]) };
            masks.AddRange(parts.Skip(1));
            var result = new List<FileConstruct>();
            Collect(string.IsNullOrEmpty(folder) ? GetWorkingDirectory() : folder, masks, filter, result);
            return result;
        }

        private void Collect(string folder, List<string> masks, FilterConstruct filter, List<FileConstruct> result)
        {
            foreach (var entry in ListFolder(folder))
            {
                if (IsExcluded(entry.Name, filter)) continue;
                var wanted = filter.OnlyFolders ? entry.IsDirectory : filter.BothFileandFolder || !entry.IsDirectory;
                if (wanted && masks.Any(m => !FileFilter.CheckExcludeMask(entry.Name, m, filter.MatchCase))
                           && (!filter.IsOlder || entry.ModifiedDate < filter.OlderDateTime)
                           && (!filter.IsNewer || entry.ModifiedDate > filter.NewerDateTime))
                    result.Add(entry);
                if (entry.IsDirectory && filter.SubFolder) Collect(entry.FullName, masks, filter, result);
            }
        }

        private static bool IsExcluded(string name, FilterConstruct filter)
        {
            if (string.IsNullOrEmpty(filter.ExcludeMask)) return false;
            if (filter.RegularExpression)
                return Regex.IsMatch(name, filter.ExcludeMask, filter.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            return filter.ExcludeMask.Split('|', ';').Any(m => !FileFilter.CheckExcludeMask(name, m.Trim(), filter.MatchCase));
        }

        /// <summary>The entries of a folder, or those a "folder/mask" path selects; the names go into LogOptions.Response.</summary>
        public List<FileConstruct> GetLongList(string path)
        {
            var list = string.IsNullOrEmpty(path) || DirExist(path)
                ? ListFolder(string.IsNullOrEmpty(path) ? GetWorkingDirectory() : path)
                : GetRemoteFileList(path, new FilterConstruct { BothFileandFolder = true });
            Server.LogOptions.SentCommand = "LIST " + path;
            Server.LogOptions.Response = string.Join(Environment.NewLine, list.Select(f => f.Name));
            return list;
        }

        /// <summary>The names of the entries a path selects, as GetLongList.</summary>
        public List<string> GetShortList(string path)
        {
            var names = GetLongList(path).Select(f => f.Name).ToList();
            Server.LogOptions.SentCommand = "NLST " + path;
            return names;
        }

        /// <summary>The names of the files in the working folder that a mask selects.</summary>
        public List<string> GetRawList(string mask)
        {
            return GetRemoteFileList(mask, new FilterConstruct()).Select(f => f.Name).ToList();
        }

        #endregion

        #region Log

        /// <summary>Appends a line of the conversation to the step's log.</summary>
        protected void AppendLog(string line)
        {
            Server.LogOptions.LogCommunication += line + Environment.NewLine;
        }

        /// <summary>
        ///     A login error, worded as FtpRuntime maps it: refused credentials, a refused connection, a time-out,
        ///     an unknown host.
        /// </summary>
        protected static Exception LoginError(Exception e, bool refusedCredentials)
        {
            if (refusedCredentials) return new Exception("Login incorrect (530): " + e.Message, e);
            for (var inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is TimeoutException) return new Exception("Timeout exceeded: " + e.Message, e);
                if (!(inner is SocketException socket)) continue;
                switch (socket.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        return new Exception("No connection could be made because the target machine actively refused it.", e);
                    case SocketError.TimedOut:
                        return new Exception("Timeout exceeded: " + e.Message, e);
                    case SocketError.HostNotFound:
                    case SocketError.NoData:
                    case SocketError.TryAgain:
                        return new Exception("Unable to resolve hostname " + e.Message, e);
                }
            }
            return e;
        }

        #endregion
    }
}

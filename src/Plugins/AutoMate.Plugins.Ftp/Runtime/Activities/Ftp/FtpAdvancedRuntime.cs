/*
 * Runs one advanced FTP or SFTP command on a named session and publishes the outcome to workflow
 * variables. The session comes from Action.Sessions and its log buffers are cleared. The command
 * enum is then mapped in two passes. The first chain builds a raw protocol string for simple
 * commands. The second chain handles file, folder and transfer commands through session methods,
 * and the raw string is sent only when none of those match. Afterwards Response, SentCommand or
 * the tracked current directory feed the output variables, and the finally block writes the
 * session log whenever a session was resolved.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using AutoMate.Plugins.Types;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Constructs;
using ResourcePlugins = AutoMate.Resources.Plugins.Ftp;

#endregion

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// Runtime class for advanced FTP activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(AdvancedActivity))]
    public class AdvancedRuntime : FtpRuntime
    {
        /// <summary>
        /// Provides runtime implementation for activity.
        /// </summary>
        /// <param name="args">Object containing custom binder for this plugin.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The cast sits before the try block, so a binder of another type raises
            // InvalidCastException unwrapped rather than an ActivityException.
            AdvancedBinder binder = (AdvancedBinder)args.Binder;

            string sessionName = args.SessionName;

            // Declared outside the try so the finally block can tell whether a session was
            // resolved and only then write its log.
            FtpBase session = null;

            try
            {
                #region Process Activity Variables

                // With as, an entry that is not an FtpBase gives null. The next line then throws
                // NullReferenceException, which the general catch wraps as FtpFailedExt.
                session = Action.Sessions[sessionName] as FtpBase;
                // Cleared per step so the log written in the finally block holds this step's
                // communication only.
                session.Server.LogOptions.LogCommunication = string.Empty;

                FtpCommand command = binder.FtpCommand;
                string parameters = binder.Parameters;
                TransferOptions transferOption = binder.TransferOptions;
                string outputVariable = binder.ReturnDataVariable;
                string sentVariable = binder.SendDataVariable;
                string dataSetName = binder.Dataset;

                Log(ResourcePlugins.R.ActivityRunningFtpAdvance, command);

                #endregion


                // Only the final else branch of the second chain sends this string, so commands
                // handled there ignore it. It also stays empty for SFTP PWD and CDUP.
                string ftpCommand = string.Empty;
                Progress = 30;

                // Quote sends the parameters verbatim as the whole command, while Site prefixes
                // them, e.g. parameters CHMOD 644 a.txt become SITE CHMOD 644 a.txt.
                if (command == FtpCommand.Quote)
                    ftpCommand = parameters;
                else if (command == FtpCommand.Site)
                    ftpCommand = "SITE " + parameters;
                else if (command == FtpCommand.Help)
                    ftpCommand = "HELP";
                else if (command == FtpCommand.System)
                    ftpCommand = "SYST";
                else if (command == FtpCommand.PWD)
                {
                    // For SFTP no PWD is sent; the folder tracked in Server.CurrentDirectory is
                    // logged instead.
                    if (session.Server.IsSftp)
                    {
                        Log(string.Format(ResourcePlugins.R.LogCurrentFolder, session.Server.CurrentDirectory));
                    }
                    else
                        ftpCommand = "PWD";
                }
                else if (command == FtpCommand.PassiveMode)
                    ftpCommand = "PASV";
                else if (command == FtpCommand.CDUP)
                {
                    if (session.Server.IsSftp)
                    {
                        // At RootDirectory the step does nothing, so CDUP never climbs above the
                        // root. Otherwise the parent that Utilities.GetDirectoryName takes from
                        // CurrentDirectory becomes the working folder.
                        if (!session.Server.CurrentDirectory.Equals(session.Server.RootDirectory))
                        {
                            session.ChangeFolder(Utilities.GetDirectoryName(session.Server.CurrentDirectory));
                            Log(string.Format(ResourcePlugins.R.LogCurrentFolder, session.GetWorkingDirectory()));
                        }
                    }
                    else
                        ftpCommand = "CDUP";
                }

                // Cleared between the two chains so the Response and SentCommand read later for
                // the output variables come from the operation below.
                session.Server.LogOptions.SentCommand = string.Empty;
                session.Server.LogOptions.Response = string.Empty;
                Progress = 35;

                // Lists from the folder part of the parameters: the session is moved there, listed
                // and moved back, so the step leaves the working directory as it found it.
                if (command == FtpCommand.GetFileFiles)
                {
                    string currentDirectory = session.GetWorkingDirectory();
                    string dir = Utilities.GetDirectoryName(parameters);

                    // For SFTP the folder is only recorded in Server.CurrentDirectory, not sent as
                    // a change-folder command. An empty folder part keeps the current one.
                    if (session.Server.IsSftp)
                    {
                        if (string.IsNullOrEmpty(dir))
                        {
                            dir = currentDirectory;
                        }

                        session.Server.CurrentDirectory = dir;
                    }
                    else
                    {
                        // For FTP a real folder change is issued only when the parameters name a
                        // folder different from the current one.
                        if (!string.IsNullOrEmpty(dir))
                        {
                            if (!currentDirectory.Equals(dir))
                                session.ChangeFolder(dir);
                        }
                    }

                    session.GetShortList(parameters);
                    // The listing's log values are captured before the folder restore below and
                    // put back at the end, so the output variables reflect the listing rather than
                    // the restore.
                    string currentLogSentCommand = session.Server.LogOptions.SentCommand;
                    string currentLogResponse = session.Server.LogOptions.Response;

                    if (session.Server.IsSftp)
                        session.Server.CurrentDirectory = currentDirectory;
                    else
                    {
                        // Uses the same condition as the forward change, so a restore is issued
                        // only when a change was made.
                        if (!string.IsNullOrEmpty(dir))
                        {
                            if (!currentDirectory.Equals(dir))
                                session.ChangeFolder(currentDirectory);
                        }
                    }

                    session.Server.LogOptions.SentCommand = currentLogSentCommand;
                    session.Server.LogOptions.Response = currentLogResponse;
                }
                else if (command == FtpCommand.GetFolderFiles)
                {
                    string currentDirectory = session.GetWorkingDirectory();
                    string dir = Utilities.GetDirectoryName(parameters);

                    if (session.Server.IsSftp)
                    {
                        if (string.IsNullOrEmpty(dir))
                        {
                            dir = currentDirectory;
                        }

                        session.Server.CurrentDirectory = dir;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(dir))
                        {
                            if (!currentDirectory.Equals(dir))
                                session.ChangeFolder(dir);
                        }
                    }
                    
                    // Same move, list and restore pattern as GetFileFiles, but with the long
                    // listing so each entry carries the size, date, type and attribute the dataset
                    // needs.
                    List<FileConstruct> files = session.GetLongList(parameters);
                    string currentLogSentCommand = session.Server.LogOptions.SentCommand;
                    string currentLogResponse = session.Server.LogOptions.Response;

                    if (!string.IsNullOrEmpty(dataSetName))
                    {
                        // Column order must match the CreateRow arguments below. FTPFileType holds
                        // 0 for a folder and 1 for a file.
                        DataSet ds = new DataSet("FTPFileName", "FTPFileSize", "FTPFileDate", "FTPFileType", "FTPAttribute");

                        foreach (FileConstruct file in files)
                        {
                            ds.Rows.Add(ds.CreateRow(file.Name, file.Size, file.ModifiedDate, file.IsDirectory ? 0 : 1, file.Attribute));
                        }

                        CreateDataset(dataSetName, ds);
                    }

                    if (session.Server.IsSftp)
                        session.Server.CurrentDirectory = currentDirectory;
                    else
                    {
                        if (!string.IsNullOrEmpty(dir))
                        {
                            if (!currentDirectory.Equals(dir))
                                session.ChangeFolder(currentDirectory);
                        }
                    }

                    session.Server.LogOptions.SentCommand = currentLogSentCommand;
                    session.Server.LogOptions.Response = currentLogResponse;
                }
                else if (command == FtpCommand.Download)
                {
                    // Parameters are quoted paths separated by quote-space-quote. Trimming the
                    // outer quotes and splitting on that separator turns "pub/a.txt" "in/a.txt"
                    // into pub/a.txt and in/a.txt.
                    parameters = parameters.Trim('\"');
                    string seperator = @""" """;
                    Regex sep = new Regex(seperator);
                    string serverfilename = string.Empty;
                    string localfilename = string.Empty;
                    string[] arguments = sep.Split(parameters);
                    // With exactly two paths the second is the local target. With one path, or
                    // with more than two, only the first is used and the local file takes the name
                    // Utilities.GetFileName gives it, under the process current directory.
                    if (arguments.Length == 2)
                    {
                        serverfilename = arguments[0];
                        localfilename = arguments[1];
                    }
                    else
                    {
                        serverfilename = arguments[0];
                        localfilename = Environment.CurrentDirectory + Path.DirectorySeparatorChar + Utilities.GetFileName(arguments[0]);
                    }

                    // An existing local file stops the step with FileAlreadyExist. Otherwise the
                    // option becomes Overwrite before the transfer.
                    if (transferOption == TransferOptions.DoNotTransfer)
                    {
                        if (File.Exists(localfilename))
                        {
                            throw new ActivityException(FtpErrors.FileAlreadyExist, string.Format(ResourcePlugins.R.ErrorFileAlreadyExist_f, localfilename));
                        }
                        else
                        {
                            transferOption = TransferOptions.Overwrite;
                        }

                    }

                    session.Download(serverfilename, localfilename, string.Empty, transferOption);
                }
                else if (command == FtpCommand.DownloadFiles)
                {
                    // An empty pattern becomes *, so the whole current folder listing is used.
                    parameters = parameters.Trim('\"');

                    if (string.IsNullOrEmpty(parameters))
                        parameters = "*";

                    List<string> serverfilenames = session.GetRawList(parameters);
                    // Full form of the current directory, the boundary each resolved local path
                    // must stay inside.
                    string localDirectory = Path.GetFullPath(Environment.CurrentDirectory);

                    foreach (string workingFile in serverfilenames)
                    {
                        string serverfilename = workingFile;
                        string localfilename = string.Empty;
                        // Copied per file, so turning DoNotTransfer into Overwrite for one file
                        // does not change the choice for the next.
                        TransferOptions fileTransferOption = transferOption;

                        if (session.Server.IsSftp)
                        {
                            // We need full path in SFTP
                            serverfilename = Utilities.GetProperFtpPath(session, serverfilename);
                            // For SFTP both sides get explicit paths: the server name via
                            // GetProperFtpPath, the local one under the current directory.
                            localfilename = Environment.CurrentDirectory + Path.DirectorySeparatorChar + workingFile;
                        }
                        else
                            localfilename = workingFile;

                        // Resolving against localDirectory collapses segments such as .., e.g. a
                        // listed name ../x.txt from /work resolves to /x.txt. That path fails the
                        // check below, and the loop moves to the next file.
                        string fullLocalPath = Path.GetFullPath(Path.Combine(localDirectory, localfilename));

                        if (!IsInsideFolder(localDirectory, fullLocalPath))
                        {
                            Muffle(
                                () => { throw new ActivityException(FtpErrors.FtpFailedExt, ResourcePlugins.R.ErrorFtpFailed_f, workingFile); }
                            );
                            continue;
                        }

                        if (fileTransferOption == TransferOptions.DoNotTransfer)
                        {
                            if (File.Exists(localfilename))
                            {
                                Muffle(
                                    () => { throw new ActivityException(FtpErrors.FileAlreadyExist, string.Format(ResourcePlugins.R.ErrorFileAlreadyExist_f, localfilename)); }
                                );
                            }
                            else
                            {
                                fileTransferOption = TransferOptions.Overwrite;
                            }

                        }

                        session.Download(serverfilename, localfilename, string.Empty, fileTransferOption);
                    }
                }
                else if (command == FtpCommand.Upload)
                {
                    // Same quoted-pair format as Download, but the first path is local and the
                    // second remote.
                    parameters = parameters.Trim('\"');

                    string seperator = @""" """;
                    Regex sep = new Regex(seperator);
                    string localfilename = string.Empty;
                    string serverfilename = string.Empty;
                    string[] arguments = sep.Split(parameters);
                    if (arguments.Length == 2)
                    {
                        localfilename = arguments[0];
                        serverfilename = arguments[1];
                    }
                    else
                    {
                        localfilename = arguments[0];
                        // With one path the remote name is the local file's name. For SFTP it is
                        // made a full path before the existence check and upload.
                        serverfilename = Utilities.GetFileName(localfilename);

                        if (session.Server.IsSftp)
                        {
                            serverfilename = Utilities.GetProperFtpPath(session, serverfilename);
                        }
                    }

                    // For uploads the existence check runs on the server. A match stops the step
                    // with FileAlreadyExist; otherwise Overwrite is used.
                    if (transferOption == TransferOptions.DoNotTransfer)
                    {
                        if (session.FileExist(serverfilename))
                        {
                            throw new ActivityException(FtpErrors.FileAlreadyExist, string.Format(ResourcePlugins.R.ErrorFileAlreadyExist_f, serverfilename));
                        }
                        else
                        {
                            transferOption = TransferOptions.Overwrite;
                        }

                    }

                    session.Upload(localfilename, serverfilename, string.Empty, transferOption);
                }
                else if (command == FtpCommand.UploadFiles)
                {
                    parameters = parameters.Trim('\"');

                    if (string.IsNullOrEmpty(parameters))
                        parameters = "*";

                    // The pattern is matched in the process current directory only, without
                    // subfolders, since GetFiles is called without a search option.
                    string[] localfilenames = Directory.GetFiles(Environment.CurrentDirectory, parameters);

                    foreach (string workingFile in localfilenames)
                    {
                        string localfilename = workingFile;
                        // Only the file name is kept for the server side, e.g. /work/a.txt uploads
                        // as a.txt into the remote working folder.
                        string serverfilename = Path.GetFileName(workingFile);
                        TransferOptions fileTransferOption = transferOption;

                        if (session.Server.IsSftp)
                        {
                            // We need full path in SFTP
                            serverfilename = Utilities.GetProperFtpPath(session, serverfilename);
                        }

                        if (fileTransferOption == TransferOptions.DoNotTransfer)
                        {
                            if (session.FileExist(serverfilename))
                            {
                                Muffle(
                                    () => { throw new ActivityException(FtpErrors.FileAlreadyExist, string.Format(ResourcePlugins.R.ErrorFileAlreadyExist_f, serverfilename)); }
                                );
                            }
                            else
                            {
                                fileTransferOption = TransferOptions.Overwrite;
                            }

                        }

                        session.Upload(localfilename, serverfilename, string.Empty, fileTransferOption);
                    }
                }
                else if (command == FtpCommand.RenameFile)
                {
                    parameters = parameters.Trim('\"');

                    string seperator = @""" """;
                    Regex sep = new Regex(seperator);
                    string[] arguments = sep.Split(parameters);
                    // Rename needs exactly two paths; with any other count no server call is made.
                    if (arguments.Length == 2)
                    {
                        string origfilename = arguments[0];
                        string newfilename = arguments[1];

                        if (session.Server.IsSftp)
                        {
                            // We need full path in SFTP
                            origfilename = Utilities.GetProperFtpPath(session, origfilename);
                            newfilename = Utilities.GetProperFtpPath(session, newfilename);
                        }

                        session.Rename(origfilename, newfilename);
                    }

                }
                else if (command == FtpCommand.DeleteFile)
                {
                    parameters = parameters.Trim('\"');

                    string filename = parameters;

                    if (session.Server.IsSftp)
                    {
                        // We need full path in SFTP
                        filename = Utilities.GetProperFtpPath(session, filename);
                    }

                    session.DeleteFiles(filename);

                }
                else if (command == FtpCommand.DeleteFiles)
                {
                    parameters = parameters.Trim('\"');

                    if (string.IsNullOrEmpty(parameters))
                        parameters = "*";

                    // Matching names are listed first, then each entry is deleted with its own
                    // DeleteFiles call.
                    List<string> serverfilenames = session.GetRawList(parameters);

                    foreach (string workingFile in serverfilenames)
                    {
                        string serverfilename = workingFile;

                        if (session.Server.IsSftp)
                        {
                            // We need full path in SFTP
                            serverfilename = Utilities.GetProperFtpPath(session, workingFile);
                        }

                        session.DeleteFiles(serverfilename);
                    }
                }
                else if (command == FtpCommand.FileExists)
                {
                    parameters = parameters.Trim('\"');
                    string tFileName = parameters;

                    if (session.Server.IsSftp)
                    {
                        // We need full path in SFTP
                        tFileName = Utilities.GetProperFtpPath(session, tFileName);
                    }

                    bool fileex = session.FileExist(tFileName);
                    // Stored as True or False in Response so the output-variable logic below picks
                    // it up for both FTP and SFTP.
                    session.Server.LogOptions.Response = fileex.ToString();

                }
                else if (command == FtpCommand.DirectoryExists)
                {
                    parameters = parameters.Trim('\"');
                    string tFolderName = parameters;

                    if (session.Server.IsSftp)
                    {
                        // We need full path in SFTP
                        tFolderName = Utilities.GetProperFtpPath(session, tFolderName);
                    }

                    bool folderex = session.DirExist(tFolderName);
                    session.Server.LogOptions.Response = folderex.ToString();
                }
                else if (command == FtpCommand.GetChecksum)
                {
                    string checksum = string.Empty;
                    parameters = parameters.Trim('\"');
                    string seperator = @""" """;
                    Regex sep = new Regex(seperator);
                    string[] arguments = sep.Split(parameters);
                    if (arguments.Length == 2)
                    {
                        string remoteFileName = arguments[0];
                        if (session.Server.IsSftp)
                        {
                            // We need full path in SFTP
                            remoteFileName = Utilities.GetProperFtpPath(session, remoteFileName);
                        }

                        // arguments[1] names the checksum algorithm. Response holds the
                        // upper-cased value, and an empty result raises ChecksumNotSupported. With
                        // any count other than two paths, nothing is computed.
                        checksum = session.GetFileChecksum(remoteFileName, arguments[1]);
                        session.Server.LogOptions.Response = checksum.ToUpper();

                        if (string.IsNullOrEmpty(checksum))
                        {
                            throw new ActivityException(FtpErrors.ChecksumNotSupported, ResourcePlugins.R.ErrorChecksumNotSupported);
                        }
                    }
                }
                else if (command == FtpCommand.CreateFolder)
                {
                    parameters = parameters.Trim('\"');
                    string foldername = parameters;

                    if (session.Server.IsSftp)
                    {
                        // We need full path in SFTP
                        foldername = Utilities.GetProperFtpPath(session, foldername);
                    }

                    session.BaseCreateFolder(foldername);
                }
                else if (command == FtpCommand.GoTo)
                {
                    parameters = parameters.Trim('\"');
                    string foldername = parameters;

                    if (session.Server.IsSftp)
                    {
                        // We need full path in SFTP
                        foldername = Utilities.GetProperFtpPath(session, foldername);
                    }

                    session.ChangeFolder(foldername);
                }
                else if (command == FtpCommand.DeleteFolder)
                {
                    parameters = parameters.Trim('\"');
                    string foldername = parameters;

                    if (session.Server.IsSftp)
                    {
                        // We need full path in SFTP
                        foldername = Utilities.GetProperFtpPath(session, foldername);
                    }

                    session.BaseRemoveFolder(foldername);
                }
                else if (command == FtpCommand.SetConnectionToPrivate)
                {
                    // CCC is issued only on explicit or implicit FTPS connections; for other
                    // connection types the command does nothing.
                    if (session.Server.ConnectionType == ConnectionType.FTPS_ExplicitSSL || session.Server.ConnectionType == ConnectionType.FTPS_ImplicitSSL)
                    {
                        session.SetCCC();
                    }
                }
                else if (command == FtpCommand.SetTransferTypeToAscii)
                {
                    session.SetTransferType("ascii");
                }
                else if (command == FtpCommand.SetTransferTypeToBinary)
                {
                    session.SetTransferType("binary");
                }
                else
                    session.SendCommand(ftpCommand);

                Progress = 60;

                if (!string.IsNullOrEmpty(outputVariable))
                {
                    // For SFTP only the listing and existence commands put their result in
                    // Response. Every other command reports the tracked current directory instead.
                    if (session.Server.IsSftp)
                    {
                        if (command == FtpCommand.GetFileFiles || command == FtpCommand.GetFolderFiles || command == FtpCommand.FileExists || command == FtpCommand.DirectoryExists)
                            UpdateVariable(outputVariable, session.Server.LogOptions.Response);
                        else
                            UpdateVariable(outputVariable, session.Server.CurrentDirectory);
                    }
                    else
                    {
                        UpdateVariable(outputVariable, session.Server.LogOptions.Response);
                    }
                }

                Progress = 90;

                if (!string.IsNullOrEmpty(sentVariable))
                {
                    // Holds what was logged after the reset between the two chains, or the
                    // listing's command restored for the two list operations.
                    UpdateVariable(sentVariable, session.Server.LogOptions.SentCommand);
                }
            }
            catch (AutoMateException exc)
            {
                // AutoMateException instances pass through unchanged with their own codes;
                // anything else is wrapped below.
                throw exc;
            }
            catch (Exception exc)
            {
                string error = exc.Message;

                // The inner exception's message is preferred because it usually names the
                // underlying cause rather than the wrapper.
                if (exc.InnerException != null)
                {
                    error = exc.InnerException.Message;
                }

                throw new ActivityException(FtpErrors.FtpFailedExt, ResourcePlugins.R.ErrorFtpFailed_f, error);
            }
            finally
            {
                // Runs on success and on failure, as long as the session lookup produced a
                // session.
                if (session != null)
                    WriteLog(session.Server.LogOptions);
            }
        }

        /// <summary>
        /// Appending a separator before the prefix test keeps sibling folders out: with folder
        /// /work, /work2/a.txt is rejected while /work/sub/a.txt passes. Case is ignored, and a
        /// path equal to the folder itself does not match.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Copies files between two open server sessions without routing the data through the local
 * machine. Files matching a filter are listed on the source session, and each is sent with
 * UploadToAnotherServer over the destination's raw connection. For each file, existence rules and
 * an optional checksum comparison set Result and Error on its FileConstruct. An optional dataset
 * gets one row per processed file. Both sessions' logs are cleared at the start and written in the
 * finally block.
 */
#region Imports

using System;
using System.Collections.Generic;

using AutoMate.Plugins.Types;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using ResourcePlugins = AutoMate.Resources.Plugins.Ftp;

#endregion

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// Runtime class for FXP activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(FxpActivity))]
    public class FxpRuntime : FtpRuntime
    {
        /// <summary>
        /// Provides runtime implementation for activity.
        /// </summary>
        /// <param name="args">Object containing custom binder for this plugin.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            FxpBinder binder = (FxpBinder)args.Binder;

            string sourceSessionName = args.SessionName;
            // The source is the step's own session; the destination session name comes from the
            // binder.
            string destSessionName = binder.RDestinationSession;

            FtpBase sourceSession = null;
            FtpBase destSession = null;

            try
            {
                // Both lookups use as FtpBase. An entry of another type gives null, the following
                // lines throw, and the error is wrapped as FtpFailedExt.
                sourceSession = Action.Sessions[sourceSessionName] as FtpBase;
                destSession = Action.Sessions[destSessionName] as FtpBase;
                sourceSession.Server.LogOptions.LogCommunication = string.Empty;
                destSession.Server.LogOptions.LogCommunication = string.Empty;

                #region Process Activity Variables

                // Source and Destination directory   
                string sourcePath = binder.RSourceServerFiles;
                // The source path goes through the input-path helper because it may carry a file
                // mask. The destination is made a proper full path on its own session.
                sourcePath = Utilities.GetFtpInputFilePath(sourceSession, sourcePath);
                string destPath = binder.RDestServerFiles;
                destPath = Utilities.GetProperFtpPath(destSession, destPath);
                string dataSetName = binder.Dataset;

                // Filter construct
                FilterConstruct filter = new FilterConstruct();
                filter.MatchCase = binder.MatchCase;
                filter.ExcludeMask = binder.ExcludeMask;
                filter.RegularExpression = binder.ExcludeRegularExpression;
                filter.SubFolder = binder.IncludeSubFolders;
                // Date limits and folder-only selection are switched off, so only the masks, case
                // option and subfolder flag shape the list.
                filter.IsOlder = false;
                filter.IsNewer = false;
                filter.OnlyFolders = false;
                filter.BothFileandFolder = false;

                #endregion


                Progress = 30;

                List<FileConstruct> files = sourceSession.GetRemoteFileList(sourcePath, filter);
                int totalFiles = files.Count;
                this.Log(ResourcePlugins.R.ActivityRunningFtpFilesTotal, totalFiles);

                Progress = 35;

                DataSet content = null;

                if (!string.IsNullOrEmpty(dataSetName))
                    content = new DataSet("SourceFileName", "SourceFileSize", "SourceFileDate", "DestinationFileName", "FXPResult", "Error");

                foreach (FileConstruct fileConstruct in files)
                {
                    // Once the task is aborting, the remaining files get no work, but the loop
                    // still finishes and the dataset is created from the rows gathered so far.
                    if (!IsTaskAborting)
                    {
                        // Progress starts at 35 and gains one per file, capped at 85. After the
                        // fiftieth file it stays at 85.
                        if (Progress < 85) // Dont wanna over passing our roll. Adjust it when Progress advanced.
                            Progress += 1;

                        // Result starts true. Any failed check below sets it false, which blocks
                        // the transfer and later checks.
                        fileConstruct.Result = true;
                        fileConstruct.OutputFileName = Utilities.GenerateOutputFileNameForFxp(sourcePath, fileConstruct.FullName, destPath, binder.PreserveFolderStructure, destSession);

                        this.Log(ResourcePlugins.R.ActivityRunningFtpFxp, fileConstruct.FullName, fileConstruct.OutputFileName);

                        string sourceFileChecksum = string.Empty;

                        // Get checksum of file before uploading for comparision.
                        if (binder.ValidateChecksum)
                        {
                            // The source checksum is taken before the transfer so it can be
                            // compared with the destination's copy afterwards.
                            sourceFileChecksum = sourceSession.GetFileChecksum(fileConstruct.FullName, binder.ChecksumMode.ToString());

                            if (!string.IsNullOrEmpty(sourceFileChecksum))
                                sourceFileChecksum = sourceFileChecksum.ToUpper();
                            else
                                Muffle(
                                    () => { throw new ActivityException(FtpErrors.ChecksumNotSupported, ResourcePlugins.R.ErrorChecksumNotSupported); }
                                );
                        }

                        // Without OverwriteIfExist, an existing destination file is skipped. With
                        // it and OverwriteIfAtDestination, only files already present at the
                        // destination are sent.
                        if (!binder.OverwriteIfExist)
                        {
                            bool fileAlreadyExistAtDestiantion = destSession.FileExist(fileConstruct.OutputFileName);

                            if (fileAlreadyExistAtDestiantion)
                            {
                                fileConstruct.Result = false;
                                fileConstruct.Error = string.Format(ResourcePlugins.R.ErrorFileAlreadyExist_f, fileConstruct.OutputFileName);
                                Muffle(
                                    () => { throw new ActivityException(FtpErrors.FileAlreadyExist, fileConstruct.Error); }
                                );
                            }
                        }
                        else
                        {
                            if (binder.OverwriteIfAtDestination)
                            {
                                bool fileExistAtDestination = destSession.FileExist(fileConstruct.OutputFileName);

                                if (!fileExistAtDestination)
                                {
                                    fileConstruct.Result = false;
                                    fileConstruct.Error = string.Format(ResourcePlugins.R.ErrorFileNotExistAtDestination_f, fileConstruct.OutputFileName);
                                    Muffle(
                                        () => { throw new ActivityException(FtpErrors.DestinationFileNotExist, fileConstruct.Error); }
                                    );
                                }
                            }
                        }

                        if (fileConstruct.Result)
                            sourceSession.UploadToAnotherServer(fileConstruct.FullName, fileConstruct.OutputFileName, binder.TransferMode.ToString(), destSession.GetRawFtp());

                        #region Validate checksum and Create data row

                        if (binder.ValidateChecksum && fileConstruct.Result)
                        {
                            string destFileChecksum = destSession.GetFileChecksum(fileConstruct.OutputFileName, binder.ChecksumMode.ToString());

                            if (!string.IsNullOrEmpty(destFileChecksum))
                            {
                                destFileChecksum = destFileChecksum.ToUpper();

                                // A mismatch is flagged only when the source checksum was
                                // obtained; an empty source value leaves Result true.
                                if (!string.IsNullOrEmpty(sourceFileChecksum) && !sourceFileChecksum.Equals(destFileChecksum))
                                {
                                    fileConstruct.Result = false;
                                    fileConstruct.Error = ResourcePlugins.R.ErrorChecksumFailed;

                                    Muffle(
                                        () => { throw new ActivityException(FtpErrors.ChecksumFailed, ResourcePlugins.R.ErrorChecksumFailed); }
                                    );
                                }
                            }
                            else
                            {
                                Muffle(
                                    () => { throw new ActivityException(FtpErrors.ChecksumNotSupported, ResourcePlugins.R.ErrorChecksumNotSupported); }
                                );
                            }
                        }

                        if (!string.IsNullOrEmpty(dataSetName))
                        {
                            // Rows are added for skipped and failed files too, so Result and Error
                            // record each file's outcome.
                            content.Rows.Add(content.CreateRow(fileConstruct.FullName, fileConstruct.Size, fileConstruct.ModifiedDate, fileConstruct.OutputFileName, fileConstruct.Result, fileConstruct.Error));
                        }

                        #endregion
                    }
                }

                Progress = 85;

                if (!string.IsNullOrEmpty(dataSetName))
                {
                    CreateDataset(dataSetName, content);
                }

                // totalFiles counts the listed files, so this fires only when nothing matched, not
                // when every transfer was skipped.
                if (totalFiles == 0)
                {
                    Muffle(
                        () => { throw new ActivityException(FtpErrors.NoFilesCopied, ResourcePlugins.R.ErrorNoFilesWereCopied); }
                    );
                }

                Progress = 90;
            }
            catch (AutoMateException exc)
            {
                throw exc;
            }
            catch (Exception exc)
            {
                string error = exc.Message;

                if (exc.InnerException != null)
                {
                    error = exc.InnerException.Message;
                }

                // Non-AutoMate errors are reported under FtpFailedExt with the inner exception's
                // message when there is one.
                throw new ActivityException(FtpErrors.FtpFailedExt, ResourcePlugins.R.ErrorFtpFailed_f, error);
            }
            finally
            {
                // Each log is written on its own, so a failed destination lookup still leaves the
                // source session's log written.
                if (sourceSession != null)
                    WriteLog(sourceSession.Server.LogOptions);

                if (destSession != null)
                    WriteLog(destSession.Server.LogOptions);
            }
        }
    }
}

using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;
using System;
using System.Collections.Generic;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// The runtime object for the Ftp Rename activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(RenameActivity))]
    public class RenameRuntime : FtpRuntime
    {
        #region Methods

        /// <summary>
        /// Executes the Ftp Rename tasks.
        /// </summary>
        /// <param name="args">The arguments passed into the ExecuteStep method.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            //Grabbing the binder object for Ftp Rename
            RenameFileBinder binder = (RenameFileBinder)args.Binder;

            //Grabing the session key so we can grab the session data in the local task storage of the Action
            string sessionKey = args.SessionName;

            //Creating a Ftp Base object so that we can reference our current session
            FtpBase fb = null;

            try
            {
                //Grabbing the current active session
                fb = Action.Sessions[sessionKey] as FtpBase;
                // Clearing the communication log first so the finally block writes only this
                // step's traffic.
                fb.Server.LogOptions.LogCommunication = string.Empty;

                //Grabbing the old file (path)
                string oldFile = binder.RRemoteFiles;
                // Source and target go through different helpers. The source is listed against the
                // filter, and the target is combined with each listed name below.
                oldFile = Utilities.GetFtpInputFilePath(fb, oldFile);

                //Grabbing the new file (path)
                string newFile = binder.RNewName;
                newFile = Utilities.GetProperFtpPath(fb, newFile);

                //Building the filter
                FilterConstruct fc = new FilterConstruct();
                // Mask, regex flag, case and sub-folders come from the binder. With OnlyFolders
                // and BothFileandFolder both false, only files are listed.
                fc.MatchCase = binder.MatchCase;
                fc.RegularExpression = binder.ExcludeRegularExpression;
                fc.ExcludeMask = binder.ExcludeMask;
                fc.SubFolder = binder.IncludeSubFolders;
                fc.IsOlder = false;
                fc.IsNewer = false;
                fc.OnlyFolders = false;
                fc.BothFileandFolder = false;

                Progress = 30;

                //Grabbing the file list
                List<FileConstruct> remoteFileList = fb.GetRemoteFileList(oldFile, fc);
                int totalCount = remoteFileList.Count;

                Log(R.ActivityRunningFtpRenameTotal, totalCount);

                if (totalCount == 0)
                {
                    // Nothing listed is a failure, so a source that matches no file is reported
                    // instead of passing silently.
                    throw new ActivityException(FtpErrors.NoFilesRenamed, R.ErrorNoFilesWereRenamed);
                }

                // Progress then rises by 1 per file and stops at 85, e.g. 35 plus 50 files reaches
                // 85.
                Progress = 35;

                //Looping through each file in the list of old file names.
                foreach (FileConstruct fileConstruct in remoteFileList)
                {
                    //Checking to see if the task is aborting
                    if (!this.IsTaskAborting)
                    {
                        //Incrementing progress by 1
                        Progress = (Progress < 85) ? Progress + 1 : Progress;

                        //Grabbing the output file name
                        fileConstruct.OutputFileName = Utilities.GenerateOutputFileNameForRename(fileConstruct.FullName, newFile, fb);

                        Log(R.ActivityRunningFtpRename, fileConstruct.FullName, fileConstruct.OutputFileName);

                        // Without overwrite, an existing target is reported through Muffle. The
                        // rename below runs only if Muffle returns.
                        if (!binder.OverwriteIfExist)
                        {
                            //Seeing if the new file already exist.
                            bool exist = fb.FileExist(fileConstruct.OutputFileName);
                            if (exist)
                            {
                                //Throwing an exception to stop the task.
                                Muffle(delegate()
                                {
                                    throw new ActivityException(FtpErrors.FileAlreadyExist,
                                    String.Format(R.ErrorFileAlreadyExist_f, fileConstruct.OutputFileName));
                                });

                            }
                        }
                        else
                        {
                            // With this option, overwrite is limited to targets that already
                            // exist; a missing target is reported the same way.
                            if (binder.OverwriteIfAtDestination)
                            {
                                //seeing if the new file exist at the location.
                                bool exist = fb.FileExist(fileConstruct.OutputFileName);
                                if (!exist)
                                {
                                    //Throwing an exception to stop the task.
                                    Muffle(delegate()
                                    {
                                        throw new ActivityException(FtpErrors.FileNotExistAtDestination,
                                        String.Format(R.ErrorFileNotExistAtDestination_f, fileConstruct.OutputFileName));
                                    });
                                }
                            }

                            /*
                             * Sftp Fix
                             * We need to overwrite if exist automatically (if we are dealing with Sftp) or we will get an exception
                             * since the FileExist checks if the file exist at the current working directory and not the full path.
                             */
                            if (fb.Server.IsSftp)
                            {
                                // Over SFTP an existing target is deleted first, because renaming
                                // onto an existing file raises an exception there.
                                bool exist = fb.FileExist(fileConstruct.OutputFileName);
                                if (exist)
                                    fb.DeleteFiles(fileConstruct.OutputFileName);
                            }
                        }

                        //Renaming or moving the file
                        fb.Rename(fileConstruct.FullName, fileConstruct.OutputFileName);
                    }
                }

                Progress = 90;
            }
            catch (AutoMateException amex)
            {
                throw amex;
            }
            catch (Exception ex)
            {
                String msg = ex.Message;
                if (ex.InnerException != null)
                {
                    msg = ex.InnerException.Message;
                }

                // The inner message is preferred so the error shows the underlying cause instead
                // of the wrapper text.
                throw new ActivityException(FtpErrors.RenameFailed, R.ErrorFtpFailed_f, msg);
            }
            finally
            {
                //Writing to the Action's public log so that it will appear in the designer.
                if (fb != null) WriteLog(fb.Server.LogOptions);
            }
        }

        #endregion
    }
}

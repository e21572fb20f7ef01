using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;
using System;
using System.Collections.Generic;
using System.Text;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// The runtime object for the Ftp Delete activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(DeleteActivity))]
    public class DeleteRuntime : FtpRuntime
    {
        #region Methods

        /// <summary>
        /// Executes the Ftp Delete tasks.
        /// </summary>
        /// <param name="args">The arguments passed into the ExecuteStep method.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            //Grabbing the binder object for Ftp Delete
            DeleteFileBinder binder = (DeleteFileBinder)args.Binder;

            //Grabing the session key so we can grab the session data in the local task storage of the Action
            string sessionKey = args.SessionName;

            //Creating a Ftp Base object so that we can reference our current session
            FtpBase fb = null;

            // Needs a session already opened by the task under args.SessionName; this step never
            // opens or closes a connection.
            try
            {
                //Grabbing the current active session
                fb = Action.Sessions[sessionKey] as FtpBase;
                // Clears the communication text so the log written in finally covers only this
                // step.
                fb.Server.LogOptions.LogCommunication = string.Empty;

                //Grabbing the file string (path)
                string remoteFiles = binder.RRemoteFiles;
                // Resolves the binder's path, which may hold a file mask, against the session
                // before listing.
                remoteFiles = Utilities.GetFtpInputFilePath(fb, remoteFiles);

                //Building the filter
                FilterConstruct fc = new FilterConstruct();
                // Date filters and folder-only listing are switched off, so only the name, mask,
                // regex and subfolder settings decide what is deleted.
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
                List<FileConstruct> remoteFileList = fb.GetRemoteFileList(remoteFiles, fc);
                // The count is taken before any delete, so the logged total is the number matched,
                // not the number removed.
                int totalCount = remoteFileList.Count;

                Log(R.ActivityRunningFtpDeleteTotal, totalCount);

                Progress = 35;

                //Checking to see if there are files to be deleted
                if (totalCount == 0)
                {
                    // An empty match is treated as a failure of the step, not as a successful run
                    // that did nothing.
                    throw new ActivityException(FtpErrors.NoFilesDeleted, R.ErrorNoFilesWereDeleted);
                }

                //Looping through each file and deleting it
                foreach (FileConstruct fileConstruct in remoteFileList)
                {
                    // Once the task is aborting, the remaining entries are skipped but the loop
                    // still runs to its end, so Progress then jumps to 90.
                    if (!this.IsTaskAborting)
                    {
                        //Incrementing task progres by 1
                        Progress = (Progress < 85) ? Progress + 1 : Progress;

                        Log(R.ActivityRunningFtpDelete, fileConstruct.FullName);

                        // STF_FILE passes the bare path; other modes pass the path and the mode
                        // name on two lines of one string, which DeleteFiles has to split.
                        if (binder.FTPTraversalMode == AutoMate.Plugins.Ftp.Actions.FTPTraversalMode.STF_FILE)
                        {
                            fb.DeleteFiles(fileConstruct.FullName);
                        }
                        else
                        {
                            StringBuilder delStr = new StringBuilder();
                            delStr.AppendLine(fileConstruct.FullName);
                            // AppendLine ends each part with Environment.NewLine, so the string
                            // also ends with a line break.
                            delStr.AppendLine(binder.FTPTraversalMode.ToString());
                            fb.DeleteFiles(delStr.ToString());
                        }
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
                // The inner exception's message is preferred when there is one.
                String msg = ex.Message;
                if (ex.InnerException != null)
                {
                    msg = ex.InnerException.Message;
                }

                throw new ActivityException(FtpErrors.DeleteFileFailed, R.ErrorFtpFailed_f, msg);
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

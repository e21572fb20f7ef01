using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;
using AutoMate.Utilities.v10.Filter;
using FilterConstruct = AutoMate.Plugins.Ftp.Constructs.FilterConstruct;
using System;
using System.Collections.Generic;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// The runtime object for the Ftp Remove Folder activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(RemoveFolderActivity))]
    public class RemoveFolderRuntime : FtpRuntime
    {
        #region Methods

        /// <summary>
        /// Executes the Folder Remove tasks.
        /// </summary>
        /// <param name="args">The arguments passed into the ExecuteStep method.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            //Grabbing the binder object for Ftp Remove Folder.
            RemoveFolderBinder binder = (RemoveFolderBinder)args.Binder;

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

                //Grabbing the folder string (path)
                string remoteFolder = binder.RRemoteFolder;
                remoteFolder = Utilities.GetFtpFolderPath(fb, remoteFolder);

                //Seeing if we are to match case when dealing with the string compares.
                bool isMatchCase = binder.IsMatchCase;

                Progress = 30;
                Log(R.ActivityRunningFtpRemoveFolder, remoteFolder);

                //We need to get a list of directories in the current root folder.
                FilterConstruct fc = new FilterConstruct();
                // Lists only folders, one level deep, with no exclusions or date window. Case
                // sensitivity follows the binder so the exclude check below compares the same way.
                fc.MatchCase = isMatchCase;
                fc.RegularExpression = false;
                fc.ExcludeMask = string.Empty;
                fc.SubFolder = false;
                fc.IsOlder = false;
                fc.IsNewer = false;
                fc.OnlyFolders = true;
                fc.BothFileandFolder = false;

                List<FileConstruct> remoteFileList = fb.GetRemoteFileList(remoteFolder, fc);
                int dirCount = remoteFileList.Count;

                //Checking to see if there are any folders to delete.
                if (dirCount == 0)
                {
                    // Nothing matched is treated as a failure rather than an empty success.
                    throw new ActivityException(FtpErrors.NoFoldersDeleted, R.ErrorNoFoldersWereDeleted);
                }

                Progress = 35;

                //Looping through each folder and delete it.
                foreach (FileConstruct fileConstruct in remoteFileList)
                {
                    //Checking to see if the user wants to terminate the task.
                    if (!this.IsTaskAborting)
                    {
                        //Increments the progress by 5.
                        Progress = (Progress < 85) ? Progress + 5 : Progress;

                        /*
                         * Ftp/Sftp Fix
                         * Since we filter the remote folder list with the remote folder, we need to exclude it so we can properly remove the sub folders.
                        */
                        string fileName = Utilities.GetFileName(fileConstruct.FullName);
                        // The listing can include the listed folder itself; its name is used as an
                        // exclude mask so only the entries under it are removed.
                        if (!FileFilter.CheckExcludeMask(fileName, Utilities.GetFileName(remoteFolder), isMatchCase))
                        {
                            //Here is the magic.
                            fb.RemoveFolder(fileConstruct.FullName);
                        }
                    }
                }

                // An abort skips the remaining folders but still reaches this point. Progress
                // steps by 5 from 35 and stops at 85, e.g. ten folders reach 85.
                Progress = 90;
            }
            catch (AutoMateException amex)
            {
                throw amex;
            }
            catch (Exception ex)
            {
                String msg = ex.Message;
                // The inner message is preferred so the error shows the underlying cause instead
                // of the wrapper text.
                if (ex.InnerException != null)
                {
                    msg = ex.InnerException.Message;
                }

                throw new ActivityException(FtpErrors.RemoveFolderFailed, R.ErrorFtpFailed_f, msg);
            }
            finally
            {
                // fb stays null if the session lookup failed. The log is written only when a
                // session was obtained, including after an error.
                if (fb != null) WriteLog(fb.Server.LogOptions);
            }
        }

        #endregion
    }
}

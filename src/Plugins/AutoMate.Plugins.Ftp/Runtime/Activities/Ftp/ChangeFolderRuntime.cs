using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;
using System;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
    /// <summary>
    /// The runtime object for the Ftp Change Folder activity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(ChangeFolderActivity))]
    public class ChangeFolderRuntime : FtpRuntime
    {
        #region Methods

        /// <summary>
        /// Executes the Folder Change tasks.
        /// </summary>
        /// <param name="args">The arguments passed into the ExecuteStep method.</param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            //Grabbing the binder object for Ftp Change Folder.
            ChangeFolderBinder binder = (ChangeFolderBinder)args.Binder;

            //Grabing the session key so we can grab the session data in the local task storage of the Action
            string sessionKey = args.SessionName;

            //Creating a Ftp Base object so that we can reference our current session
            FtpBase fb = null;

            try
            {
                //Grabbing the current active session
                fb = Action.Sessions[sessionKey] as FtpBase;
                // Cleared so that the log written in finally holds only this step's conversation.
                fb.Server.LogOptions.LogCommunication = string.Empty;

                Progress = 30;

                string remoteFolder = binder.RRemoteFolder;

                if (fb.Server.IsSftp)
                    remoteFolder = Utilities.GetFtpFolderPath(fb, remoteFolder);

                Log(R.ActivityRunningFtpChangeFolder, remoteFolder);

                Progress = 60;

                //Here is the magic.
                fb.ChangeFolder(remoteFolder);

                Progress = 90;

                Log(string.Format(R.LogCurrentDirectory, remoteFolder));
            }
            catch (AutoMateException amex)
            {
                // An AutoMateException keeps its own code and message; only other exceptions
                // become ChangeFolderFailed.
                throw amex;
            }
            catch (Exception ex)
            {
                String msg = ex.Message;
                // The inner message is used when there is one, as it carries the cause.
                if (ex.InnerException != null)
                {
                    msg = ex.InnerException.Message;
                }

                throw new ActivityException(FtpErrors.ChangeFolderFailed, R.ErrorFtpFailed_f, msg);
            }
            finally
            {
                // fb stays null when the session lookup throws. The log is written on success and
                // on failure alike.
                if (fb != null) WriteLog(fb.Server.LogOptions);
            }
        }

        #endregion
    }
}

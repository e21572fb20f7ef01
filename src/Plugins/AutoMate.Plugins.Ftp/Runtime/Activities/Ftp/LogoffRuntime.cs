/*
 * Ends a named FTP session: it looks the session up in the action's shared session table, logs off
 * from its server, removes the entry, then writes the server's log.
 */
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
	[ActivityRuntimeAttribute(Executes = typeof(LogoffActivity))]
	public class LogoffRuntime : FtpRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
		{
			var sessionName = args.SessionName;

			// A session object that isn't an FtpBase gives null here.
			var ftpClientBase = Action.Sessions[sessionName] as FtpBase;

			// At the time of logoff, we do not have to log file transfers and communication commands
			ftpClientBase.Server.LogOptions.LogCommunication = string.Empty;

			Progress = 30;
			Log(R.ActivityRunningFtpLogOff, ftpClientBase.Server.Host);

			ftpClientBase.Logoff();
			Progress = 60;

			// The entry is removed only once Logoff has returned, so a failed logoff leaves it
			// registered.
			Action.Sessions.Remove(sessionName);
			Progress = 90;
			WriteLog(ftpClientBase.Server.LogOptions);
		}
	}
}

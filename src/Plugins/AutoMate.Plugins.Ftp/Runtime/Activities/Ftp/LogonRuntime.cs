/*
 * Opens an FTP session from the logon binder's settings and registers it in the action's shared
 * session table under the binder's session name, where the logoff runtime later looks it up.
 */
using System;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
	[ActivityRuntimeAttribute(Executes = typeof(LogonActivity))]
	public class LogonRuntime : FtpRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
		{
			var binder = (LogonBinder)args.Binder;
			string sessionName = binder.SessionName;

			var server = GetFtpServer(binder);
			Log(R.ActivityRunningFtpLogonSession, server.Host, sessionName);
			Progress = 30;

			var newsession = GetFtpBase(server);
			Progress = 60;
			Log(string.Format(R.LogRootDirectory, newsession.Server.RootDirectory));

			// The session is added only after connecting succeeds.
			Action.Sessions.Add(sessionName, newsession);
			Progress = 90;
		}
	}
}

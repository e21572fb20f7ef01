/*
 * Checks the logon step for each connection type. It covers the session logon opens, how failures
 * map to FtpErrors codes, the certificate and SFTP host key checks, and writing the conversation
 * to a log file. Tests build binders from TaskTest.Logon and change single properties to provoke
 * each failure.
 */
using System.IO;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Ftp;
using Xunit;

namespace AutoMate.Plugins.Ftp.Tests
{
    public class LogonTests : TaskTest
    {
        public LogonTests(FtpServer server) : base(server)
        {
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        [InlineData(ConnectionType.SFPT_OverSSHWithCL)]
        public void LogonOpensASessionAtTheRootAndLogoffClosesIt(ConnectionType type)
        {
            var session = Open(type);
            Assert.Equal("/", session.Server.RootDirectory);
            Assert.Contains("Root folder: /", Runtime.Action.LogLines);
            Assert.True(session.DirExist(Remote));

            // Logoff takes no binder and closes session "s", which leaves the runtime with no
            // sessions.
            Run<LogoffActivity>(null);
            Assert.Empty(Runtime.Action.Sessions);
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void AWrongPasswordEndsInUnAuthorized(ConnectionType type)
        {
            var binder = Logon(type);
            binder.ServerPassword = "wrong";
            // Counting established connections to the port before and after the attempt shows that
            // the refused logon leaves no connection open.
            var connections = Connections(binder.RPort);
            var error = Fails(() => Run<LogonActivity>(binder));
            Assert.Equal(FtpErrors.UnAuthorized, error.Error);
            Assert.Equal(R.ErrorUnAuthorized, error.Message);
            Assert.Equal(connections, Connections(binder.RPort));
        }

        [Fact]
        public void AClosedPortEndsInConnectionRefused()
        {
            var binder = Logon();
            // Port 2 serves as a port with no listener, which gives ConnectionRefused.
            binder.RPort = 2;
            Assert.Equal(FtpErrors.ConnectionRefused, Fails(() => Run<LogonActivity>(binder)).Error);
        }

        [Theory]
        [InlineData(ConnectionType.FTPS_ExplicitSSL)]
        [InlineData(ConnectionType.FTPS_ImplicitSSL)]
        public void FtpsTakesTheSelfSignedCertificateOnlyWhenToldToIgnoreIt(ConnectionType type)
        {
            var binder = Logon(type);
            binder.IsIgnoreCertificate = false;
            // With certificate checking on, the server's self-signed certificate fails the logon.
            // Open then logs on with IsIgnoreCertificate true and lists Remote, whose own entry
            // comes first.
            Assert.Equal(FtpErrors.FTPFailed, Fails(() => Run<LogonActivity>(binder)).Error);

            Assert.Equal(Remote, Open(type).GetRemoteFileList(Remote, new Constructs.FilterConstruct { OnlyFolders = true })[0].FullName);
        }

        [Fact]
        public void ASftpHostKeyIsRefusedUntilItIsAddedToTheKnownKeys()
        {
            var binder = Logon(ConnectionType.SFPT_OverSSH);
            binder.IsValidateSFTP = true;
            binder.SftpHostKeyValidateOptions = SftpHostKeyValidateOptions.GenerateException;
            // An unknown host key fails with GenerateException. AddToList accepts the key and
            // appends a host|port|key line to the known-key file, which lives under the
            // XDG_CONFIG_HOME that FtpServer set.
            Assert.Equal(FtpErrors.ValidateSftpHostKeyFailed, Fails(() => Run<LogonActivity>(binder)).Error);

            binder.SftpHostKeyValidateOptions = SftpHostKeyValidateOptions.AddToList;
            Run<LogonActivity>(binder);
            Assert.Contains("127.0.0.1|2222|" + Session().Server.ServerKey, File.ReadAllText(InfoManager.GetSftpHostKeyFilePath()));

            binder.SftpHostKeyValidateOptions = SftpHostKeyValidateOptions.GenerateException;
            binder.SessionName = "again";
            // Once the key is known, it passes even with GenerateException, so a second session
            // "again" opens beside "s".
            Run<LogonActivity>(binder, "again");
            Assert.Equal(2, Runtime.Action.Sessions.Count);

            File.WriteAllText(InfoManager.GetSftpHostKeyFilePath(), "127.0.0.1|2222|SHA256:another" + System.Environment.NewLine);
            binder.SftpHostKeyValidateOptions = SftpHostKeyValidateOptions.AddToList;
            binder.SessionName = "changed";
            Assert.Equal(FtpErrors.ValidateSftpHostKeyFailed, Fails(() => Run<LogonActivity>(binder, "changed")).Error);
        }

        [Fact]
        public void AStepWritesItsConversationToTheLogFile()
        {
            var binder = Logon();
            // The logs folder does not exist yet, so the step has to create it before it writes
            // the file.
            binder.LogFile = Path.Combine(Local, "logs", "ftp.log");
            Run<LogonActivity>(binder);
            Run<CreateFolderActivity>(new CreateFolderBinder { RRemoteFolder = Remote + "/logged" });

            var log = File.ReadAllText(binder.LogFile);
            Assert.Contains("Response: 230", log);
            Assert.Contains("MKD " + Remote + "/logged", log);
        }
    }
}

/*
 * Exercises the advanced-command step over plain FTP and SFTP sessions opened through TaskTest,
 * then reads the results from the runtime's datasets and variables. The Advanced helper runs one
 * step on session "s" and always names "reply" and "sent" as the variables for the received and
 * the sent text. Each test must therefore Open a session before calling it, and afterwards reads
 * those two names.
 */
using System.Linq;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using Xunit;

namespace AutoMate.Plugins.Ftp.Tests
{
    public class AdvancedTests : TaskTest
    {
        public AdvancedTests(FtpServer server) : base(server)
        {
        }

        /// <summary>
        /// Parameters defaults to an empty string for commands such as CDUP and PWD that take none,
        /// and a null dataset gives the step no dataset to fill.
        /// </summary>
        private void Advanced(FtpCommand command, string parameters = "", string dataset = null)
        {
            Run<AdvancedActivity>(new AdvancedBinder
            {
                FtpCommand = command, Parameters = parameters, Dataset = dataset, ReturnDataVariable = "reply", SendDataVariable = "sent"
            });
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void GetFolderFilesListsTheFolderIntoADatasetAndKeepsTheWorkingFolder(ConnectionType type)
        {
            Write(OnServer(Remote), "a.txt", "b.txt", "sub/c.txt");
            var session = Open(type);
            // The mask "*.*" still yields the folder sub, whose row holds 0 in its fourth column,
            // and the listing must leave the working folder at "/" where logon put it.
            Advanced(FtpCommand.GetFolderFiles, Remote + "/*.*", "files");

            var rows = Runtime.Action.Datasets["files"].Rows;
            Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, rows.Select(r => (string)r[0]).OrderBy(n => n));
            Assert.Equal(0, rows.Single(r => (string)r[0] == "sub")[3]);
            Assert.Equal("/", session.GetWorkingDirectory());
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void FileExistsAnswersInTheVariable(ConnectionType type)
        {
            Write(OnServer(Remote), "a.txt");
            Open(type);
            Advanced(FtpCommand.FileExists, Remote + "/a.txt");
            Assert.Equal("True", Runtime.Action.Variables["reply"]);
            Advanced(FtpCommand.FileExists, Remote + "/b.txt");
            Assert.Equal("False", Runtime.Action.Variables["reply"]);
        }

        [Fact]
        public void PwdAndCdupOverFtpPutTheServersReplyAndTheCommandIntoVariables()
        {
            Open();
            Advanced(FtpCommand.GoTo, Remote);
            Advanced(FtpCommand.CDUP);
            Advanced(FtpCommand.PWD);
            // Over FTP the reply variable holds the server's raw reply line, code 257 included.
            // CDUP after GoTo Remote lands at the root because Remote is only one level deep.
            Assert.Equal("257 \"/\" is the current directory", Runtime.Action.Variables["reply"]);
            Assert.Equal("PWD", Runtime.Action.Variables["sent"]);
        }

        [Fact]
        public void PwdAndCdupOverSftpMoveAndReportTheWorkingFolder()
        {
            Open(ConnectionType.SFPT_OverSSH);
            Advanced(FtpCommand.GoTo, Remote);
            Advanced(FtpCommand.PWD);
            Assert.Equal(Remote, Runtime.Action.Variables["reply"]);
            Advanced(FtpCommand.CDUP);
            Assert.Equal("/", Runtime.Action.Variables["reply"]);
        }

        [Fact]
        public void ARefusedCommandFailsTheStep()
        {
            Open();
            // Site passes its text to the server as it is, and the 5xx reply makes the step fail
            // with FtpFailedExt while the reply stays in the session's log options.
            Assert.Equal(FtpErrors.FtpFailedExt, Fails(() => Advanced(FtpCommand.Site, "NOSUCHCOMMAND")).Error);
            Assert.StartsWith("5", Session().Server.LogOptions.Response);
        }
    }
}

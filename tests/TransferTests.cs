/*
 * Checks the transfer steps: upload, download, folder synchronization and server-to-server FXP
 * copies, over FTP, SFTP and both FTPS types. TaskTest.Write makes each file's content "content of
 * " plus its name, so each test can verify what arrived by reading the target on disk. Most tests
 * open session "s" first. One test runs a step with no session name, so the step makes and closes
 * its own connection, and the FXP tests open two sessions on the same server.
 */
using System.IO;
using System.Linq;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Resources.Plugins.Ftp;
using AutoMate.Utilities.v10.Checksum;
using Xunit;

namespace AutoMate.Plugins.Ftp.Tests
{
    public class TransferTests : TaskTest
    {
        public TransferTests(FtpServer server) : base(server)
        {
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void UploadSendsTheFilesOfTheMasksOnASession(ConnectionType type)
        {
            Write(Local, "a.txt", "b.csv", "c.log");
            Open(type);
            // The | in RLocalFiles separates two masks in the same folder, so a.txt and b.csv go
            // up and c.log stays behind. The dataset ends with two rows, matching the two files.
            Run<UploadActivity>(new UploadFileBinder { RLocalFiles = Local + "/*.txt|*.csv", RRemoteFiles = Remote + "/up/", Dataset = "uploads" });
            Assert.Equal("content of a.txt", File.ReadAllText(OnServer(Remote + "/up/a.txt")));
            Assert.True(File.Exists(OnServer(Remote + "/up/b.csv")));
            Assert.False(File.Exists(OnServer(Remote + "/up/c.log")));
            Assert.Equal(2, Runtime.Action.Datasets["uploads"].Rows.Count);
        }

        [Theory]
        [InlineData(ConnectionType.FTPS_ExplicitSSL)]
        [InlineData(ConnectionType.FTPS_ImplicitSSL)]
        public void FtpsUploadsAndDownloadsOverTheEncryptedDataChannel(ConnectionType type)
        {
            Write(Local, "a.txt", "b.txt", "c.txt", "d.txt");
            Open(type);
            // Uploading and then downloading the same four files checks both directions of the
            // encrypted data channel.
            Run<UploadActivity>(new UploadFileBinder { RLocalFiles = Local + "/*.txt", RRemoteFiles = Remote + "/" });
            Run<DownloadActivity>(new DownloadFileBinder { RRemoteFiles = Remote + "/*.txt", RLocalFiles = Local + "/down/" });
            Assert.Equal("content of d.txt", File.ReadAllText(Local + "/down/d.txt"));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void AnFtpsSessionWithItsCommandChannelClearedListsAndTransfers(bool atLogon, bool byAdvancedCommand)
        {
            Write(Local, "a.txt");
            var logon = Logon(ConnectionType.FTPS_ExplicitSSL);
            // The three cases clear the command channel at logon, send SetConnectionToPrivate
            // afterwards, or do both, and the upload and download must work in each case.
            logon.IsClearCommandChannel = atLogon;
            Run<LogonActivity>(logon);
            if (byAdvancedCommand)
            {
                Run<AdvancedActivity>(new AdvancedBinder { FtpCommand = FtpCommand.SetConnectionToPrivate });
                // The session's communication log shows that the command went out to the server as
                // AUTH TLS.
                Assert.Contains("Command:  AUTH TLS", Session().Server.LogOptions.LogCommunication);
            }
            Run<UploadActivity>(new UploadFileBinder { RLocalFiles = Local + "/a.txt", RRemoteFiles = Remote + "/" });
            Run<DownloadActivity>(new DownloadFileBinder { RRemoteFiles = Remote + "/*.txt", RLocalFiles = Local + "/down/" });
            Assert.Equal("content of a.txt", File.ReadAllText(Local + "/down/a.txt"));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void ATransferOnItsOwnConnectionLogsOffAfterwards(bool download, bool fails)
        {
            Write(Local, "a.txt");
            Write(OnServer(Remote), "a.txt");
            SessionBinder binder = download
                ? new DownloadFileBinder { RRemoteFiles = Remote + "/a.txt", RLocalFiles = Local + "/", TransferOption = TransferOptions.ErrorIfExist }
                : new UploadFileBinder { RLocalFiles = Local + (fails ? "/missing" : "") + "/a.txt", RRemoteFiles = Remote + "/up/" };
            var logon = Logon();
            // Copies each property declared on SessionBinder from a logon binder, so that the
            // transfer binder carries the connection settings itself.
            foreach (var property in typeof(SessionBinder).GetProperties()) property.SetValue(binder, property.GetValue(logon));
            var connections = Connections(2121);
            // A null session name makes the step open its own connection. Afterwards no session
            // may remain, and the established connections to 2121 must be back at their earlier
            // count, whether the step succeeded or failed.
            System.Action step = download ? () => Run<DownloadActivity>(binder, null) : () => Run<UploadActivity>(binder, null);
            if (fails) Fails(step);
            else step();
            // Only the successful upload puts a file at up/a.txt. The failing upload reads from a
            // missing folder, and the download fails on ErrorIfExist because Local/a.txt already
            // exists.
            Assert.Equal(!fails, File.Exists(OnServer(Remote + "/up/a.txt")));
            Assert.Empty(Runtime.Action.Sessions);
            Assert.Equal(connections, Connections(2121));
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void DownloadFetchesTheFilesOfTheMaskIntoTheLocalFolder(ConnectionType type)
        {
            Write(OnServer(Remote), "a.txt", "b.txt", "c.dat");
            Open(type);
            Run<DownloadActivity>(new DownloadFileBinder { RRemoteFiles = Remote + "/*.txt", RLocalFiles = Local + "/down/", PreserveDateTime = true });
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(Local + "/down").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("content of b.txt", File.ReadAllText(Local + "/down/b.txt"));
            // The preserved time is compared in whole seconds. Subtracting Ticks % 10000000 drops
            // the fraction, so 12:00:00.4567 becomes 12:00:00.
            Assert.Equal(File.GetLastWriteTimeUtc(OnServer(Remote + "/a.txt")).AddTicks(-File.GetLastWriteTimeUtc(OnServer(Remote + "/a.txt")).Ticks % 10000000),
                File.GetLastWriteTimeUtc(Local + "/down/a.txt"));
        }

        [Fact]
        public void DownloadFromAFolderThatIsNotThereCannotDetermineTheLocation()
        {
            Open();
            // The missing remote folder yields the could-not-determine-location message, which is
            // checked by its text rather than by an error code.
            var error = Fails(() => Run<DownloadActivity>(new DownloadFileBinder { RRemoteFiles = Remote + "/missing/*.txt", RLocalFiles = Local + "/" }));
            Assert.Equal(R.ErrorCouldNotDetermineLocation, error.Message);
        }

        [Fact]
        public void DownloadKeepsALocalFileThatIsAlreadyThereWhenAskedTo()
        {
            Write(OnServer(Remote), "a.txt");
            File.WriteAllText(Local + "/a.txt", "mine");
            Open();
            var binder = new DownloadFileBinder { RRemoteFiles = Remote + "/a.txt", RLocalFiles = Local + "/", TransferOption = TransferOptions.ErrorIfExist };
            // ErrorIfExist fails with ExistingFile and leaves "mine" in place.
            Assert.Equal(FtpErrors.ExistingFile, Fails(() => Run<DownloadActivity>(binder)).Error);
            Assert.Equal("mine", File.ReadAllText(Local + "/a.txt"));
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void DoNotTransferLeavesATargetThatIsAlreadyThereAndTransfersTheRest(ConnectionType type)
        {
            Write(Local, "a.txt", "b.txt");
            File.WriteAllText(Write(OnServer(Remote), "a.txt") + "/a.txt", "theirs");
            Open(type);
            // Remote a.txt already holds "theirs", so only b.txt is uploaded. The download below
            // mirrors this: local a.txt stays "mine", and b.txt is fetched again after its local
            // copy is deleted.
            Run<UploadActivity>(new UploadFileBinder { RLocalFiles = Local + "/*.txt", RRemoteFiles = Remote + "/", TransferOption = TransferOptions.DoNotTransfer });
            Assert.Equal("theirs", File.ReadAllText(OnServer(Remote + "/a.txt")));
            Assert.Equal("content of b.txt", File.ReadAllText(OnServer(Remote + "/b.txt")));

            File.WriteAllText(Local + "/a.txt", "mine");
            File.Delete(Local + "/b.txt");
            Run<DownloadActivity>(new DownloadFileBinder { RRemoteFiles = Remote + "/*.txt", RLocalFiles = Local + "/", TransferOption = TransferOptions.DoNotTransfer });
            Assert.Equal("mine", File.ReadAllText(Local + "/a.txt"));
            Assert.Equal("content of b.txt", File.ReadAllText(Local + "/b.txt"));
        }

        [Fact]
        public void AValidatedUploadComparesTheServersCrcWithTheLocalOne()
        {
            Write(Local, "a.txt");
            Open();
            // The step has to pass the CRC comparison, since any ActivityException would fail the
            // test before the assertion.
            Run<UploadActivity>(new UploadFileBinder { RLocalFiles = Local + "/a.txt", RRemoteFiles = Remote + "/", ValidateChecksum = true, ChecksumMode = ChecksumTypes.CRC });
            Assert.True(File.Exists(OnServer(Remote + "/a.txt")));
        }

        [Fact]
        public void AResumedUploadOntoADifferentFileFailsItsChecksum()
        {
            Write(Local, "a.txt");
            File.WriteAllText(Write(OnServer(Remote), "a.txt") + "/a.txt", "XXXX");
            Open();
            var binder = new UploadFileBinder
            {
                RLocalFiles = Local + "/a.txt", RRemoteFiles = Remote + "/", TransferOption = TransferOptions.ResumeDownload,
                ValidateChecksum = true, ChecksumMode = ChecksumTypes.MD5
            };
            Assert.Equal(FtpErrors.ChecksumFailed, Fails(() => Run<UploadActivity>(binder)).Error);
            // Resume writes the local file from the remote length onward. The server's four bytes
            // "XXXX" stay and are followed by "ent of a.txt", the local content past its fourth
            // byte. The MD5 of the result therefore no longer matches the 16-byte local file, and
            // the step fails after writing.
            Assert.Equal("XXXXent of a.txt", File.ReadAllText(OnServer(Remote + "/a.txt")));
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void SynchronizeUploadCopiesTheLocalTreeToTheServer(ConnectionType type)
        {
            Write(Local, "a.txt", "sub/b.txt");
            Open(type);
            // With IncludeSubFolders the sub folder is created on the server and sub/b.txt is
            // copied with its content.
            Run<SynchronizeFolderActivity>(new SynchronizeFolderBinder { RLocalFolder = Local, RRemoteFolder = Remote, IncludeSubFolders = true });
            Assert.Equal("content of sub/b.txt", File.ReadAllText(OnServer(Remote + "/sub/b.txt")));
            Assert.True(File.Exists(OnServer(Remote + "/a.txt")));
        }

        [Fact]
        public void SynchronizeDownloadCopiesTheRemoteTreeAndIgnoresFilesAlreadyThere()
        {
            Write(OnServer(Remote), "a.txt", "sub/b.txt");
            File.WriteAllText(Local + "/a.txt", "mine");
            Open();
            // The Download direction with UniSyncOverwrite.Ignore fetches sub/b.txt, which is
            // missing locally, and leaves the existing local a.txt as "mine".
            Run<SynchronizeFolderActivity>(new SynchronizeFolderBinder
            {
                RLocalFolder = Local, RRemoteFolder = Remote, IncludeSubFolders = true,
                SynchronizationDirection = SynchronizationDirection.Download, UniSyncOverwrite = UniSyncOverwrite.Ignore
            });
            Assert.Equal("content of sub/b.txt", File.ReadAllText(Local + "/sub/b.txt"));
            Assert.Equal("mine", File.ReadAllText(Local + "/a.txt"));
        }

        [Fact]
        public void FxpCopiesFilesFromOneSessionsServerToAnothersWithValidatedChecksums()
        {
            Write(OnServer(Remote), "a.txt", "b.txt");
            Open(ConnectionType.Ftp, "source");
            Open(ConnectionType.Ftp, "target");
            // Both sessions point at the same server, so the copies land in Remote/copy of the
            // same home, and the fifth column of every dataset row must be true.
            Run<FxpActivity>(new FxpBinder
            {
                RDestinationSession = "target", RSourceServerFiles = Remote + "/*.txt", RDestServerFiles = Remote + "/copy/",
                ValidateChecksum = true, ChecksumMode = ChecksumTypes.SHA1, Dataset = "fxp"
            }, "source");
            Assert.Equal("content of b.txt", File.ReadAllText(OnServer(Remote + "/copy/b.txt")));
            Assert.All(Runtime.Action.Datasets["fxp"].Rows, row => Assert.Equal(true, row[4]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FxpWithItsErrorsMuffledLeavesTheFilesThatItsOverwriteRulesSkip(bool onlyIfAtDestination)
        {
            Write(OnServer(Remote), "a.txt", onlyIfAtDestination ? "copy/b.txt" : "copy/a.txt");
            Open(ConnectionType.Ftp, "source");
            Open(ConnectionType.Ftp, "target");
            // ContinueOnError keeps the step from throwing here, so the skipped file still gets a
            // dataset row.
            Runtime.Action.ContinueOnError = true;
            Run<FxpActivity>(new FxpBinder
            {
                RDestinationSession = "target", RSourceServerFiles = Remote + "/a.txt", RDestServerFiles = Remote + "/copy/",
                OverwriteIfExist = onlyIfAtDestination, OverwriteIfAtDestination = onlyIfAtDestination, Dataset = "fxp"
            }, "source");
            // When copy/a.txt already exists and overwriting is off, it keeps its content. When
            // overwriting is limited to files at the destination and only copy/b.txt exists there,
            // a.txt is not copied. Either way the fifth column of row 0 is false.
            Assert.Equal(!onlyIfAtDestination, File.Exists(OnServer(Remote + "/copy/a.txt")));
            if (!onlyIfAtDestination) Assert.Equal("content of copy/a.txt", File.ReadAllText(OnServer(Remote + "/copy/a.txt")));
            Assert.Equal(false, Runtime.Action.Datasets["fxp"].Rows[0][4]);
        }
    }
}

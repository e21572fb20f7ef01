/*
 * Checks the folder and file management steps (change, create and remove folder, delete and
 * rename). The tests write files straight into the server's home and then inspect the disk rather
 * than asking the server. Each test opens session "s" first because the steps run on it, and most
 * tests run over both FTP and SFTP.
 */
using System.IO;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using Xunit;

namespace AutoMate.Plugins.Ftp.Tests
{
    public class FolderTests : TaskTest
    {
        public FolderTests(FtpServer server) : base(server)
        {
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void ChangeFolderMovesTheSessionsWorkingFolder(ConnectionType type)
        {
            var session = Open(type);
            Run<ChangeFolderActivity>(new ChangeFolderBinder { RRemoteFolder = Remote });
            Assert.Equal(Remote, session.GetWorkingDirectory());
        }

        [Fact]
        public void CreateFolderCreatesMissingParentsAndTakesPathsAgainstTheWorkingFolder()
        {
            Open();
            Run<ChangeFolderActivity>(new ChangeFolderBinder { RRemoteFolder = Remote });
            // The relative path "a/b/" resolves against Remote, which the preceding ChangeFolder
            // step set, and the parent a is created along with b.
            Run<CreateFolderActivity>(new CreateFolderBinder { RRemoteFolder = "a/b/" });
            Assert.True(Directory.Exists(OnServer(Remote + "/a/b")));
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void RemoveFolderRemovesTheFoldersThatTheNameSelectsWithAllTheyHold(ConnectionType type)
        {
            Write(OnServer(Remote), "old1/x.txt", "old1/sub/y.txt", "old2/z.txt", "other/w.txt");
            Open(type);
            // The wildcard old* selects old1 and old2, which are removed with their nested files
            // and sub folder, and other is left as the only folder.
            Run<RemoveFolderActivity>(new RemoveFolderBinder { RRemoteFolder = Remote + "/old*" });
            Assert.Equal(new[] { OnServer(Remote + "/other") }, Directory.GetDirectories(OnServer(Remote)));
        }

        [Fact]
        public void RemoveFolderFailsWhenNoFolderIsSelected()
        {
            Open();
            var error = Fails(() => Run<RemoveFolderActivity>(new RemoveFolderBinder { RRemoteFolder = Remote + "/none" }));
            Assert.Equal(FtpErrors.NoFoldersDeleted, error.Error);
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void DeleteRemovesTheFilesOfTheMaskButNotTheExcludedOnes(ConnectionType type)
        {
            Write(OnServer(Remote), "a.txt", "b.txt", "keep.txt", "c.dat", "sub/d.txt");
            Open(type);
            // With IncludeSubFolders the mask *.txt also reaches sub/d.txt. keep.txt matches keep*
            // and survives, c.dat is outside the mask, and sub itself stays behind as an empty
            // folder.
            Run<DeleteActivity>(new DeleteFileBinder { RRemoteFiles = Remote + "/*.txt", ExcludeMask = "keep*", IncludeSubFolders = true });
            Assert.Equal(new[] { "c.dat", "keep.txt" }, Names(Remote));
            Assert.Empty(Directory.GetFiles(OnServer(Remote + "/sub")));
        }

        [Fact]
        public void DeleteInEmptyFolderModeAlsoRemovesTheFolderItEmpties()
        {
            Write(OnServer(Remote), "gone/a.txt", "kept/b.txt", "kept/c.dat");
            Open();
            // In this mode gone loses its only file and is then removed, while kept still holds
            // c.dat and so remains.
            Run<DeleteActivity>(new DeleteFileBinder
            {
                RRemoteFiles = Remote + "/*.txt", IncludeSubFolders = true, FTPTraversalMode = FTPTraversalMode.STF_FILE_AND_EMPTY_FOLDER
            });
            Assert.Equal(new[] { OnServer(Remote + "/kept") }, Directory.GetDirectories(OnServer(Remote)));
        }

        [Theory]
        [InlineData(ConnectionType.Ftp)]
        [InlineData(ConnectionType.SFPT_OverSSH)]
        public void RenameGivesEveryFileOfTheMaskItsWildcardName(ConnectionType type)
        {
            Write(OnServer(Remote), "a.txt", "b.txt", "c.dat");
            Open(type);
            // Each *.txt name keeps its stem and takes .bak, so a.txt becomes moved/a.bak, and the
            // test does not create moved beforehand.
            Run<RenameActivity>(new RenameFileBinder { RRemoteFiles = Remote + "/*.txt", RNewName = Remote + "/moved/*.bak" });
            Assert.Equal(new[] { "c.dat" }, Names(Remote));
            Assert.Equal(new[] { "a.bak", "b.bak" }, Names(Remote + "/moved"));
        }

        [Fact]
        public void RenameKeepsAFileThatIsAlreadyThereUnlessToldToOverwrite()
        {
            Write(OnServer(Remote), "a.txt", "a.bak");
            Open();
            var binder = new RenameFileBinder { RRemoteFiles = Remote + "/a.txt", RNewName = Remote + "/a.bak" };
            // The first run is refused because a.bak exists, and its content is left untouched.
            // Setting OverwriteIfExist on the same binder lets the second run replace it with the
            // content of a.txt.
            Assert.Equal(FtpErrors.FileAlreadyExist, Fails(() => Run<RenameActivity>(binder)).Error);
            Assert.Equal("content of a.bak", File.ReadAllText(OnServer(Remote + "/a.bak")));

            binder.OverwriteIfExist = true;
            Run<RenameActivity>(binder);
            Assert.Equal("content of a.txt", File.ReadAllText(OnServer(Remote + "/a.bak")));
        }

        /// <summary>
        /// Returns the bare file names of a remote folder, read from disk and sorted ordinally so
        /// the expected arrays can be written in a fixed order. Sub folders are not included.
        /// </summary>
        private string[] Names(string remoteFolder)
        {
            var names = Directory.GetFiles(OnServer(remoteFolder));
            for (var i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
            System.Array.Sort(names, System.StringComparer.Ordinal);
            return names;
        }
    }
}

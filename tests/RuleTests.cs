/*
 * Checks the naming and filtering rules directly: wildcard name resolution and output path
 * building in the runtime utilities, and the remote file filter and server clock conversion of
 * FileConstruct. Only the upload naming and filter tests open a session, because those rules read
 * folders on the server or create them there.
 */
using System;
using System.IO;
using System.Linq;
using AutoMate.Plugins.Ftp.Constructs;
using RuntimeUtilities = AutoMate.Plugins.Ftp.Runtime.Utilities;
using Xunit;

namespace AutoMate.Plugins.Ftp.Tests
{
    public class RuleTests : TaskTest
    {
        public RuleTests(FtpServer server) : base(server)
        {
        }

        [Theory]
        [InlineData("*_old", "report.txt", "report_old.txt")]
        [InlineData("??x*", "report.txt", "rexort.txt")]
        [InlineData("copy.csv", "report.txt", "copy.csv")]
        public void WildcardNamesTakeTheSourceNameCharacterByCharacter(string mask, string name, string expected)
        {
            // In "??x*" each ? copies the source character at its place, x replaces the third
            // character and * copies the rest, so report.txt gives rexort.txt. A mask without
            // wildcards is used as it is.
            Assert.Equal(expected, RuntimeUtilities.ResolveFileName(mask, name));
        }

        [Fact]
        public void DownloadNamesKeepTheRemoteFolderStructureUnderTheLocalFolder()
        {
            // The path below the mask's folder /in, here sub, is kept under Local/out, and *.bak
            // renames a.txt to a.bak. The sub folder is created on the local disk.
            var output = RuntimeUtilities.GenerateOutputFileNameForDownload("/in/*.txt", "/in/sub/a.txt", Local + "/out/*.bak", true);
            Assert.Equal(Path.GetFullPath(Local + "/out/sub/a.bak"), Path.GetFullPath(output));
            Assert.True(Directory.Exists(Local + "/out/sub"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UploadNamesCreateTheRemoteFolderOfTheStructure(bool fromTheRoot)
        {
            var session = Open();
            var local = fromTheRoot ? "" : Local;
            var output = RuntimeUtilities.GenerateOutputFileNameForUpload(local + "/*.txt", local + "/sub/a.txt", Remote + "/up/", true, session);
            Assert.Equal(Remote + "/up/sub/a.txt", output);
            Assert.True(Directory.Exists(OnServer(Remote + "/up/sub")));
        }

        [Fact]
        public void TheRemoteFilterExcludesByRegularExpressionWithItsCase()
        {
            Write(OnServer(Remote), "a.txt", "B.txt", "b2.txt");
            var session = Open();
            var filter = new FilterConstruct { ExcludeMask = "^b", RegularExpression = true, MatchCase = true };
            // Ordinal order puts B.txt before a.txt because 'B' (66) sorts below 'a' (97). With
            // MatchCase, ^b excludes only b2.txt; without it, B.txt is excluded as well.
            Assert.Equal(new[] { "B.txt", "a.txt" }, Names(session.GetRemoteFileList(Remote + "/*.txt", filter)));
            filter.MatchCase = false;
            Assert.Equal(new[] { "a.txt" }, Names(session.GetRemoteFileList(Remote + "/*.txt", filter)));
        }

        [Fact]
        public void TheRemoteFilterListsOnlyFoldersOrBothThroughSubFolders()
        {
            Write(OnServer(Remote), "a.txt", "one/b.txt", "one/two/c.txt");
            var session = Open();
            Assert.Equal(new[] { "one", "two" }, Names(session.GetRemoteFileList(Remote + "/*", new FilterConstruct { OnlyFolders = true, SubFolder = true })));
            // Without SubFolder only Remote's own level is listed, so neither two nor the files
            // inside one appear.
            Assert.Equal(new[] { "a.txt", "one" }, Names(session.GetRemoteFileList(Remote + "/*", new FilterConstruct { BothFileandFolder = true })));
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, Names(session.GetRemoteFileList(Remote + "/*", new FilterConstruct { SubFolder = true })));
        }

        [Fact]
        public void TheRemoteFilterSelectsByTheServersClock()
        {
            Write(OnServer(Remote), "old.txt", "new.txt");
            File.SetLastWriteTimeUtc(OnServer(Remote + "/old.txt"), new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc));
            var session = Open();
            // The limit is converted to server time before the comparison. old.txt, dated 2020,
            // falls before it, and new.txt, written during the run, falls after it.
            var limit = FileConstruct.GetFtpServerDateTime(new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc), false, string.Empty);
            Assert.Equal(new[] { "old.txt" }, Names(session.GetRemoteFileList(Remote + "/*", new FilterConstruct { IsOlder = true, OlderDateTime = limit })));
            Assert.Equal(new[] { "new.txt" }, Names(session.GetRemoteFileList(Remote + "/*", new FilterConstruct { IsNewer = true, NewerDateTime = limit })));
        }

        [Fact]
        public void TheServersClockConvertsBackToLocalTime()
        {
            var utc = new DateTime(2024, 7, 1, 10, 0, 0, DateTimeKind.Utc);
            var server = FileConstruct.GetFtpServerDateTime(utc, false, "Asia/Tokyo");
            // Tokyo is nine hours ahead of UTC, so 10:00 UTC becomes 19:00 server time. Converting
            // back with the same zone gives the machine's local form of the original instant.
            Assert.Equal(new DateTime(2024, 7, 1, 19, 0, 0), server);
            Assert.Equal(utc.ToLocalTime(), FileConstruct.ConvertFtpServerDateTimeToLocal(server, "Asia/Tokyo"));
        }

        private static string[] Names(System.Collections.Generic.List<FileConstruct> files)
        {
            return files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }
}

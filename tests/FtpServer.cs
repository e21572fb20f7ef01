/*
 * Provides the shared server fixture and the TaskTest base class from which the test classes
 * derive. FtpServer starts the server once, through a shell script, in a fresh temp folder and
 * stops it on disposal, and xUnit hands that one instance to each class in the "server"
 * collection. TaskTest gives each test its own runtime, remote folder and local folder, along with
 * helpers to log on, run steps and write files. It logs off every session at the end of each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Ftp.Runtime;
using AutoMate.Plugins.Runtime;
using Xunit;

namespace AutoMate.Plugins.Ftp.Tests
{
    /// <summary>
    ///     The local ProFTPD of tests/ftp-server.sh, started once for all tests.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        public FtpServer()
        {
            // The Guid suffix keeps separate runs from sharing a folder, and the script receives
            // this path as its argument.
            Folder = Path.Combine(Path.GetTempPath(), "ftp-plugin-tests-" + Guid.NewGuid().ToString("N"));
            // The known SFTP host keys of InfoManager live under the application-data folder: one of the tests' own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            Script("start");
        }

        public string Folder { get; }

        public string Home => Path.Combine(Folder, "home");

        public string KeyFile => Path.Combine(Folder, "id_rsa");

        public void Dispose()
        {
            Script("stop");
        }

        private void Script(string command)
        {
            // Runs ftp-server.sh from the test output folder with the command and Folder as
            // arguments, then waits for it to exit. A nonzero exit code becomes an
            // InvalidOperationException.
            var process = Process.Start("bash", new[] { Path.Combine(AppContext.BaseDirectory, "ftp-server.sh"), command, Folder });
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("ftp-server.sh " + command + " failed");
        }
    }

    /// <summary>
    /// As a collection fixture, xUnit creates one FtpServer for all classes marked
    /// [Collection("server")], disposes it after they finish and runs those classes one after
    /// another instead of in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<FtpServer>
    {
    }

    /// <summary>
    ///     A task run against the local server: a runtime as the host makes it, a remote folder and a local folder of the test's own.
    /// </summary>
    [Collection("server")]
    public abstract class TaskTest : IDisposable
    {
        protected readonly FtpServer Server;
        protected readonly FtpPluginRuntime Runtime = new FtpPluginRuntime();
        /// <summary>
        /// A fresh per-test folder made of "/t" plus eight hex characters, so that tests don't see
        /// each other's files on the shared server.
        /// </summary>
        protected readonly string Remote = "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        protected readonly string Local = Path.Combine(Path.GetTempPath(), "ftp-plugin-local-" + Guid.NewGuid().ToString("N"));

        protected TaskTest(FtpServer server)
        {
            Server = server;
            Directory.CreateDirectory(Local);
            Directory.CreateDirectory(OnServer(Remote));
            // 0x1FF sets every read, write and execute bit, so the server's user can write into a
            // folder that the test process created.
            File.SetUnixFileMode(OnServer(Remote), (UnixFileMode)0x1FF);
        }

        public void Dispose()
        {
            // Each session the test left open is logged off here so that its connection doesn't
            // outlast the test.
            foreach (FtpBase session in Runtime.Action.Sessions.Values) session.Logoff();
        }

        /// <summary>The file on disk behind a remote path.</summary>
        protected string OnServer(string remotePath) => Path.Combine(Server.Home, remotePath.TrimStart('/'));

        protected void Run<TActivity>(object binder, string session = "s")
        {
            Runtime.Execute(typeof(TActivity), new ExecuteArgs { Binder = binder, SessionName = session });
        }

        protected FtpBase Session(string session = "s") => (FtpBase)Runtime.Action.Sessions[session];

        protected LogonBinder Logon(ConnectionType type = ConnectionType.Ftp, string session = "s")
        {
            // The port follows the connection type: 2990 for implicit FTPS, 2121 for plain and
            // explicit FTPS, and 2222 for every other type, the SFTP ones included.
            return new LogonBinder
            {
                SessionName = session, RHost = "127.0.0.1", RUserName = "tester", ServerPassword = "tester",
                ConnectionType = type, ProxyType = ProxyType.None, IsIgnoreCertificate = true,
                RPort = type == ConnectionType.FTPS_ImplicitSSL ? 2990 : type == ConnectionType.Ftp || type == ConnectionType.FTPS_ExplicitSSL ? 2121 : 2222,
                PrivateKeyFile = Server.KeyFile, SFTPKeyPassphrase = "secret"
            };
        }

        protected FtpBase Open(ConnectionType type = ConnectionType.Ftp, string session = "s")
        {
            Run<LogonActivity>(Logon(type, session), session);
            return Session(session);
        }

        /// <summary>Writes files on disk, writable by the server's user; returns the folder.</summary>
        protected static string Write(string folder, params string[] names)
        {
            Directory.CreateDirectory(folder);
            foreach (var name in names)
            {
                var path = Path.Combine(folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file's content is "content of " plus its relative name, which the tests
                // compare against after transfers. 0x1B6 grants read and write to all.
                File.WriteAllText(path, "content of " + name);
                File.SetUnixFileMode(path, (UnixFileMode)0x1B6);
            }
            foreach (var sub in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
                File.SetUnixFileMode(sub, (UnixFileMode)0x1FF);
            return folder;
        }

        protected static ActivityException Fails(Action step) => Assert.Throws<ActivityException>(step);

        /// <summary>The connections open on this machine to a port of the server.</summary>
        protected static int Connections(int port) => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Count(c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
    }
}

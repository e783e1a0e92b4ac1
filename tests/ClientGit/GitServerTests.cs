using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.GitRepo;
using Codice.GitRepo.Config;
using Xunit;

namespace Tests.ClientGit
{
    /// <summary>
    /// GitTcpServer and GitHttpServer started on free ports of 127.0.0.1 with a gitserver.conf in
    /// a temp folder that exports one repository and asks for basic authentication over HTTP.
    /// One pair per process: both servers keep their listener in static fields.
    /// </summary>
    public class GitServers : IDisposable
    {
        public readonly int TcpPort = GetFreePort();
        public readonly int HttpPort = GetFreePort();
        public readonly string Dir;

        public GitServers()
        {
            Dir = Path.Combine(Path.GetTempPath(), "gitserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);

            string conf = Path.Combine(Dir, "gitserver.conf");
            File.WriteAllLines(conf, new string[] {
                "tcp.port=" + TcpPort,
                "http.port=" + HttpPort,
                "http.basicauth=true",
                "export.repo=exported",
                "storage.baseDirectory=" + Path.Combine(Dir, "storage") });
            GitServerConf.SetGitServerConfigFilePathForTesting(conf);

            GitTcpServer.Start(TcpPort);
            GitHttpServer.Start(HttpPort);
            WaitUntilListening(TcpPort);
            WaitUntilListening(HttpPort);
        }

        public void Dispose()
        {
            GitTcpServer.Stop();
            GitHttpServer.Stop();
            Directory.Delete(Dir, true);
        }

        static int GetFreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitUntilListening(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// The git CLI against the Git server mode. The requests stop before the repository handlers,
    /// which are not in the build yet: a repository the configuration does not export, and an
    /// HTTP request without credentials.
    /// </summary>
    public class GitServerTests : IClassFixture<GitServers>
    {
        public GitServerTests(GitServers servers)
        {
            mServers = servers;
        }

        [Fact]
        public void CloneOfARepositoryNotExportedIsRefusedWithTheReason()
        {
            GitRun clone = Git("clone",
                "git://127.0.0.1:" + mServers.TcpPort + "/secret",
                Path.Combine(mServers.Dir, "secret-clone"));

            Assert.NotEqual(0, clone.ExitCode);
            Assert.Contains("Repository 'secret' was not exported", clone.Error);
        }

        [Fact]
        public void HttpCloneWithoutCredentialsIsAskedForThem()
        {
            GitRun clone = Git("clone",
                "http://127.0.0.1:" + mServers.HttpPort + "/exported",
                Path.Combine(mServers.Dir, "exported-clone"));

            Assert.NotEqual(0, clone.ExitCode);
            Assert.Contains("could not read Username", clone.Error);
        }

        GitRun Git(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("git");
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add("credential.helper=");
            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.Environment["HOME"] = mServers.Dir;
            info.Environment["GIT_CONFIG_NOSYSTEM"] = "1";
            info.Environment["GIT_TERMINAL_PROMPT"] = "0";

            using (Process git = Process.Start(info))
            {
                GitRun result = new GitRun();
                System.Threading.Tasks.Task<string> output = git.StandardOutput.ReadToEndAsync();
                result.Error = git.StandardError.ReadToEnd();
                result.Output = output.Result;
                git.WaitForExit();
                result.ExitCode = git.ExitCode;
                return result;
            }
        }

        class GitRun
        {
            internal int ExitCode;
            internal string Output;
            internal string Error;
        }

        readonly GitServers mServers;
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.GitRepo.Config;
using Tests.Server;
using Xunit;

namespace Tests.ClientGit
{
    /// <summary>
    /// A server started with a gitserver.conf (git:// and HTTP with basic auth on free ports of
    /// 127.0.0.1, mappings calculated every second) and a repository with two changesets.
    /// One per process: the Git servers keep their listeners in static fields.
    /// </summary>
    public class GitServers : IDisposable
    {
        public readonly int TcpPort = GetFreePort();
        public readonly int HttpPort = GetFreePort();
        public readonly string Dir;
        internal readonly TestServer Server;
        internal readonly RepositoryInfo Rep;

        public GitServers()
        {
            Dir = Path.Combine(Path.GetTempPath(), "gitserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);

            string conf = Path.Combine(Dir, "gitserver.conf");
            File.WriteAllLines(conf, new string[] {
                "tcp.port=" + TcpPort,
                "http.port=" + HttpPort,
                "http.basicauth=true",
                "mapping.interval=1",
                "export.repo=exported",
                "storage.baseDirectory=" + Path.Combine(Dir, "storage") });
            GitServerConf.SetGitServerConfigFilePathForTesting(conf);
            SystemRunner.EnableGitServerFeature(TcpPort, HttpPort);

            Server = new TestServer();
            Rep = Server.CreateRepository("exported");
            IItemHandler items = Server.Get<IItemHandler>("ItemHandler");
            long mainId = Server.Get<IBranchHandler>("BranchHandler").GetMainBranch(Rep.Id).Id;

            long first = new ChangesetBuilder(items, Rep.Id, 0)
                .Add("readme.txt", "hello\n")
                .Add("old.txt", "to move\n")
                .CheckIn(mainId, "first").CreatedChangesetId;
            new ChangesetBuilder(items, Rep.Id, first)
                .Change("readme.txt", "hello again\n")
                .Move("old.txt", "new.txt")
                .CheckIn(mainId, "second");
        }

        public void Dispose()
        {
            Server.Dispose();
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
    }

    /// <summary>
    /// The git CLI against the Git server mode: clone over git:// and HTTP, push over git://.
    /// </summary>
    public class GitServerTests : IClassFixture<GitServers>
    {
        public GitServerTests(GitServers servers)
        {
            mServers = servers;
        }

        [Fact]
        public void CloneOverGitProtocolChecksOutTheLastChangeset()
        {
            string clone = CloneWhenMapped("git://127.0.0.1:" + mServers.TcpPort + "/exported");

            Assert.Equal("hello again\n", File.ReadAllText(Path.Combine(clone, "readme.txt")));
            Assert.Equal("to move\n", File.ReadAllText(Path.Combine(clone, "new.txt")));
            Assert.False(File.Exists(Path.Combine(clone, "old.txt")));
            Assert.Equal("second\nfirst\n", Git(clone, "log", "--format=%s").Output);
        }

        GitRun Git(string dir, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("git");
            info.WorkingDirectory = dir;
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

        /// <summary>
        /// Clones once the background mapping has given the changesets their commits.
        /// </summary>
        string CloneWhenMapped(string url)
        {
            string clone = Path.Combine(mServers.Dir, Guid.NewGuid().ToString("N"));
            GitRun run = null;
            for (int i = 0; i < 60; i++)
            {
                run = Git(mServers.Dir, "clone", url, clone);
                if (run.ExitCode == 0 && File.Exists(Path.Combine(clone, "readme.txt")))
                    return clone;

                if (Directory.Exists(clone))
                    Directory.Delete(clone, true);
                Thread.Sleep(500);
            }

            Assert.Fail("clone failed: " + run.Error);
            return null;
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

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Foreign;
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
        /// <summary>
        /// Field initializers run before the constructor body, so both ports are set when it writes
        /// them into gitserver.conf.
        /// </summary>
        public readonly int TcpPort = Tests.Loader.TestClient.GetFreePort();
        public readonly int HttpPort = Tests.Loader.TestClient.GetFreePort();
        public readonly string Dir;
        internal readonly TestServer Server;
        internal readonly RepositoryInfo Rep;

        public GitServers()
        {
            // The "N" format gives 32 hex digits without hyphens; the config, the storage and
            // every clone go under this directory, and Dispose deletes it whole.
            Dir = Path.Combine(Path.GetTempPath(), "gitserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);

            string conf = Path.Combine(Dir, "gitserver.conf");
            // Only the repository named exported is exported, which the /secret clone test relies
            // on; storage.baseDirectory keeps that storage under Dir so it goes with it.
            File.WriteAllLines(conf, new string[] {
                "tcp.port=" + TcpPort,
                "http.port=" + HttpPort,
                "http.basicauth=true",
                "mapping.interval=1",
                "export.repo=exported",
                "storage.baseDirectory=" + Path.Combine(Dir, "storage") });
            // The Git server is pointed at this file and enabled on both ports before TestServer
            // is built.
            GitServerConf.SetGitServerConfigFilePathForTesting(conf);
            SystemRunner.EnableGitServerFeature(TcpPort, HttpPort);

            Server = new TestServer();
            Rep = Server.CreateRepository("exported");
            IItemHandler items = Server.Get<IItemHandler>("ItemHandler");
            long mainId = Server.Get<IBranchHandler>("BranchHandler").GetMainBranch(Rep.Id).Id;

            // The first changeset starts from changeset 0; the second is built on the first,
            // changing readme.txt and moving old.txt to new.txt, which the clone test checks.
            long first = new ChangesetBuilder(items, Rep.Id, 0)
                .Add("readme.txt", "hello\n")
                .Add("old.txt", "to move\n")
                .CheckIn(mainId, "first").CreatedChangesetId;
            new ChangesetBuilder(items, Rep.Id, first)
                .Change("readme.txt", "hello again\n")
                .Move("old.txt", "new.txt")
                .CheckIn(mainId, "second");
        }

        /// <summary>
        /// The server is disposed first, then the whole directory with its clones and storage is
        /// deleted.
        /// </summary>
        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The git CLI against the Git server mode: clone, push and pull over git:// and HTTP.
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
            Assert.True(File.Exists(Path.Combine(clone, "new.txt")));
            Assert.False(File.Exists(Path.Combine(clone, "old.txt")));
            // git log lists newest first; EndsWith is used because tests that ran earlier may have
            // pushed more commits on top of these two.
            Assert.EndsWith("second\nfirst\n", Git(clone, "log", "--format=%s").Output);
        }

        [Fact]
        public void PushOfACommitCreatesAChangeset()
        {
            string clone = CloneWhenMapped("git://127.0.0.1:" + mServers.TcpPort + "/exported");
            File.WriteAllText(Path.Combine(clone, "pushed.txt"), "from git\n");
            File.WriteAllText(Path.Combine(clone, "new.txt"), "changed in git\n");
            Git(clone, "add", "pushed.txt", "new.txt");
            Git(clone, "commit", "-m", "pushed");

            Push(clone, "master");

            IItemHandler items = mServers.Server.Get<IItemHandler>("ItemHandler");
            long mainId = mServers.Server.Get<IBranchHandler>("BranchHandler").GetMainBranch(mServers.Rep.Id).Id;
            // The pushed commit must now be the last changeset on the main branch, with its
            // message as the comment.
            ChangesetInfo last = items.GetLastChangesetOnBranch(mServers.Rep.Id, mainId);
            Assert.Equal("pushed", last.Comment.Trim());
            TreeNode tree = items.GetChangesetTree(
                mServers.Rep.Id, last.ChangesetId, "/", TreeOptions.Recursive).Data;
            Assert.Equal("from git\n", ChangesetBuilder.ReadContent(items, mServers.Rep.Id,
                tree.Children.Cast<TreeNode>().Single(n => n.Name == "pushed.txt").RevInfo));
            Assert.Equal("changed in git\n", ChangesetBuilder.ReadContent(items, mServers.Rep.Id,
                tree.Children.Cast<TreeNode>().Single(n => n.Name == "new.txt").RevInfo));

            // A pull of a changeset made on top: the clone's commits are the common ones.
            new ChangesetBuilder(items, mServers.Rep.Id, last.ChangesetId)
                .Change("pushed.txt", "from the server\n").CheckIn(mainId, "after push");
            string pulled = Path.Combine(clone, "pushed.txt");
            // Up to 60 pulls, 500 ms apart, since the new changeset gets its commit only when the
            // background mapping runs.
            for (int i = 0; i < 60 && File.ReadAllText(pulled) != "from the server\n"; i++)
            {
                Thread.Sleep(500);
                Git(clone, "pull", "origin", "master");
            }
            Assert.Equal("from the server\n", File.ReadAllText(pulled));
        }

        [Fact]
        public void HttpCloneAndPushWithAUserOfTheServerAndRefusedWithAWrongPassword()
        {
            // {0} takes user:password, so the same URL serves the accepted and the refused login.
            string url = "http://{0}@127.0.0.1:" + mServers.HttpPort + "/exported";

            string clone = CloneWhenMapped(string.Format(url, TestServer.OWNER + ":secret"));
            Assert.Equal("hello again\n", File.ReadAllText(Path.Combine(clone, "readme.txt")));
            File.WriteAllText(Path.Combine(clone, "http.txt"), "over http\n");
            Git(clone, "add", "http.txt");
            Git(clone, "commit", "-m", "http");
            Push(clone, "from-http");

            // With the wrong password git must fail; GIT_TERMINAL_PROMPT=0 makes it fail instead
            // of asking for another one.
            GitRun refused = Git(mServers.Dir, "clone", string.Format(url, TestServer.OWNER + ":wrong"),
                Path.Combine(mServers.Dir, "refused"));
            Assert.NotEqual(0, refused.ExitCode);
            Assert.Contains("Authentication failed", refused.Error);
        }

        [Fact]
        public void CloneOfARepositoryNotExportedIsRefusedWithTheReason()
        {
            GitRun clone = Git(mServers.Dir, "clone",
                "git://127.0.0.1:" + mServers.TcpPort + "/secret",
                Path.Combine(mServers.Dir, "secret-clone"));

            Assert.NotEqual(0, clone.ExitCode);
            Assert.Contains("Repository 'secret' was not exported", clone.Error);
        }

        /// <summary>
        /// A pulled commit mapped to a changeset id already mapped is refused, and the refused
        /// mapping is not written by the close that follows.
        /// </summary>
        [Fact]
        public void RefusedPulledMappingKeepsTheStorageLoadable()
        {
            // A new repository GUID gives storage that no other test has written.
            Guid repGuid = Guid.NewGuid();
            GitCommit first = new GitCommit("tester", "first", DateTime.UtcNow, "aaa", "000");
            GitCommit second = new GitCommit("tester", "second", DateTime.UtcNow, "bbb", "aaa");
            first.SetCommitterInfo("tester", "t@example.com", DateTimeOffset.UtcNow);
            second.SetCommitterInfo("tester", "t@example.com", DateTimeOffset.UtcNow);

            SyncStorage storage = SyncStorage.BuildSyncStorage("git", repGuid);
            try
            {
                // Changeset 7 is mapped to commit aaa; mapping it again to bbb must throw, and
                // after Close and a reload 7 must still map to aaa.
                storage.SavePulledChangesetMapping(7, first);
                Assert.Throws<ArgumentException>(() => storage.SavePulledChangesetMapping(7, second));
            }
            finally
            {
                storage.Close();
            }

            SyncStorage reloaded = SyncStorage.BuildSyncStorage("git", repGuid);
            Assert.Equal("aaa", reloaded.GetChangesetStorage().GetForeignRevision(7));
        }

        GitRun Git(string dir, params string[] args)
        {
            // The timeout command kills a git that hangs after 120 seconds, so a stuck clone or
            // push cannot block the test run.
            ProcessStartInfo info = new ProcessStartInfo("timeout");
            info.ArgumentList.Add("120");
            info.ArgumentList.Add("git");
            info.WorkingDirectory = dir;
            // -c goes before the git subcommand; an empty credential.helper drops any configured
            // helper, so only the credentials in the URL are used.
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add("credential.helper=");
            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // With HOME set to Dir and GIT_CONFIG_NOSYSTEM, git reads neither a user nor a system
            // configuration; the fixed author and committer let commit run without one.
            info.Environment["HOME"] = mServers.Dir;
            info.Environment["GIT_CONFIG_NOSYSTEM"] = "1";
            info.Environment["GIT_TERMINAL_PROMPT"] = "0";
            info.Environment["GIT_AUTHOR_NAME"] = info.Environment["GIT_COMMITTER_NAME"] = "tester";
            info.Environment["GIT_AUTHOR_EMAIL"] = info.Environment["GIT_COMMITTER_EMAIL"] = "t@example.com";

            using (Process git = Process.Start(info))
            {
                GitRun result = new GitRun();
                // Standard output is read asynchronously while standard error is read to its end,
                // so neither pipe can fill and leave git blocked.
                System.Threading.Tasks.Task<string> output = git.StandardOutput.ReadToEndAsync();
                result.Error = git.StandardError.ReadToEnd();
                result.Output = output.Result;
                git.WaitForExit();
                result.ExitCode = git.ExitCode;
                return result;
            }
        }

        /// <summary>
        /// Pushes HEAD to the branch, again while the background mapping holds the repository's lock.
        /// </summary>
        void Push(string clone, string branch)
        {
            GitRun push = null;
            // Up to 10 tries with no pause, repeated only while the error says to try again later;
            // any other failure stops the loop and fails the assertion.
            for (int i = 0; i < 10 && (push == null || push.Error.Contains("try again later")); i++)
                push = Git(clone, "push", "origin", "HEAD:" + branch);

            // The git error text becomes the assertion message.
            Assert.True(push.ExitCode == 0, push.Error);
        }

        /// <summary>
        /// Clones once the background mapping has given the changesets their commits.
        /// </summary>
        string CloneWhenMapped(string url)
        {
            string clone = Path.Combine(mServers.Dir, Guid.NewGuid().ToString("N"));
            GitRun run = null;
            // Up to 60 tries, 500 ms apart; a clone that exits 0 without readme.txt counts as not
            // mapped yet.
            for (int i = 0; i < 60; i++)
            {
                run = Git(mServers.Dir, "clone", url, clone);
                if (run.ExitCode == 0 && File.Exists(Path.Combine(clone, "readme.txt")))
                    return clone;

                // git refuses to clone into a directory that is not empty, so a partial clone is
                // removed before the next try.
                if (Directory.Exists(clone))
                    Directory.Delete(clone, true);
                Thread.Sleep(500);
            }

            // Assert.Fail throws, so the return after it is never reached.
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

/*
 * Moves a branch between two servers in three ways and checks the result on the receiving side: by
 * fetch (pull), by push, and by a package file that is downloaded from one server and uploaded to
 * the other. Each Site creates a repository on one server and reaches it through remote proxies;
 * the replication proxy returns a transaction id, Site.Wait polls its status until the operation
 * has finished, and the destination's tree and file contents are then read. A last test shows that
 * fetching a branch unknown to the source fails with BR_NOT_FOUND. Changesets on A are created
 * with ChangesetBuilder: the first adds a.txt and the second adds b.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Codice.CM.Server;

using PlasticPipe;

using Tests.Server;

using Xunit;

namespace Tests.Replication
{
    /// <summary>
    /// Replication between two servers on 127.0.0.1, each with its own Jet store: server A runs
    /// in the test process, server B in a process of its own. The client drives them through the
    /// real replication proxies, as the replicate command does.
    /// </summary>
    [Collection("ServerConf")]
    public class ReplicationTests
    {
        [Fact]
        public void PullABranchWithTwoChangesets()
        {
            // The using statements dispose of TestServer a first and ServerProcess b after it.
            using (ServerProcess b = new ServerProcess())
            using (TestServer a = new TestServer())
            {
                Site siteA = new Site(a.Port, "repa");
                // Returns the id of the second changeset, whose tree holds a.txt and b.txt.
                long second = siteA.CheckInTwoChangesets();
                Site siteB = new Site(b.Port, "repb");

                // The fetch runs on B's replication handler, which pulls from A's repository.
                siteB.Pull(siteA, "/main");

                // GetTreeNames sorts the names, so the order of this array does not depend on the
                // server.
                Assert.Equal(new[] { "a.txt", "b.txt" }, siteB.GetTreeNames(second));
                Assert.Equal("two\n", siteB.ReadContent(second, "b.txt"));
            }
        }

        [Fact]
        public void PushANewChangesetBack()
        {
            using (ServerProcess b = new ServerProcess())
            using (TestServer a = new TestServer())
            {
                Site siteA = new Site(a.Port, "repa");
                long second = siteA.CheckInTwoChangesets();
                Site siteB = new Site(b.Port, "repb");
                siteB.Pull(siteA, "/main");

                // The second changeset is used as the parent on B under the same id as on A, as
                // the asserts on B in the pull test also rely on.
                long third = new ChangesetBuilder(siteB.Items, siteB.Rep.Id, second)
                    .Change("a.txt", "changed on b\n")
                    .CheckIn(siteB.GetBranch("/main").Id, "third").CreatedChangesetId;

                // The push is started on B and names A's repository as the destination.
                Guid tr = siteB.Replication.StartPush(siteB.Rep.Id, siteB.GetBranch("/main"),
                    siteA.Rep, Credentials(), true, true,
                    EnumReplicationSEIDTranslationMode.estmCopy, null);
                siteB.Wait(tr, EnumReplicationStatus.DataWritten);

                // After the push, A's /main head is the changeset created on B.
                Assert.Equal(third, siteA.GetBranch("/main").Changeset);
                Assert.Equal("changed on b\n", siteA.ReadContent(third, "a.txt"));
            }
        }

        [Fact]
        public void ReplicateToAPackageFileAndImportIt()
        {
            using (ServerProcess b = new ServerProcess())
            using (TestServer a = new TestServer())
            {
                Site siteA = new Site(a.Port, "repa");
                long second = siteA.CheckInTwoChangesets();
                Site siteB = new Site(b.Port, "repb");
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pack");

                try
                {
                    ReplicationParameters parameters = new ReplicationParameters();
                    parameters.CreatePackage = true;
                    Guid tr = siteA.Replication.StartGetPackage(
                        siteA.Rep, siteA.GetBranch("/main").GUID, parameters);
                    // bFinish is false because the transaction is used again to download the
                    // package before it ends.
                    siteA.Wait(tr, EnumReplicationStatus.FetchingFinished, false);
                    PackageIO.DownloadRemotePackage(tr, siteA.Replication, file, null);

                    // A new transaction on B for the import; it is made current so the upload and
                    // the import run under it, and the finally block clears it.
                    tr = siteB.Replication.StartImportPackage(siteB.Rep.Id);
                    CmCallContext.Current.SetCurrentTransaction(tr);
                    PackageIO.UploadRemotePackage(tr, siteB.Replication, file, -1, false, null);
                    siteB.Replication.ImportPackage(siteB.Rep.Id,
                        EnumReplicationSEIDTranslationMode.estmCopy, null, 0);
                    // The import waits for PushingFinished, unlike the fetch and the push, which
                    // wait for DataWritten.
                    siteB.Wait(tr, EnumReplicationStatus.PushingFinished);
                }
                finally
                {
                    CmCallContext.Current.CleanCurrentTransaction();
                    File.Delete(file);
                }

                Assert.Equal(new[] { "a.txt", "b.txt" }, siteB.GetTreeNames(second));
            }
        }

        [Fact]
        public void PullOfABranchThatDoesNotExistFails()
        {
            using (ServerProcess b = new ServerProcess())
            using (TestServer a = new TestServer())
            {
                Site siteA = new Site(a.Port, "repa");
                Site siteB = new Site(b.Port, "repb");

                // A copy of the real /main BranchInfo is taken and given a new GUID and name, so
                // no branch on A matches it.
                BranchInfo missing = siteA.GetBranch("/main");
                missing.GUID = Guid.NewGuid();
                missing.Name = "/main/missing";

                CmException error = Assert.ThrowsAny<CmException>(() => siteB.Pull(siteA, missing));
                // The error thrown by Wait is checked by its key message, not by its text.
                Assert.Equal("BR_NOT_FOUND", error.KeyMessage);
            }
        }

        /// <summary>
        /// Wraps the credentials of the current call context so they can be sent with the fetch or
        /// push.
        /// </summary>
        static SerializedCredentials Credentials()
        {
            return new SerializedCredentials(CmCallContext.Current.GetCredentials());
        }

        /// <summary>
        /// A repository on one server, reached through the client proxies.
        /// </summary>
        class Site
        {
            /// <summary>
            /// Creates the repository on the server at the given port and resolves the three
            /// proxies the tests use.
            /// </summary>
            internal Site(int port, string repName)
            {
                mPort = port;
                Rep = Get<IRepositoryHandler>("RepositoryHandler").CreateRepository(repName);
                // The explicit server address stays with this RepositoryInfo, so another server
                // given Rep as a source or target can reach it.
                Rep.SetExplicitServer("127.0.0.1:" + port);
                Items = Get<IItemHandler>("ItemHandler");
                Replication = Get<IReplicationHandler>("ReplicationHandler");
            }

            internal long CheckInTwoChangesets()
            {
                long mainId = GetBranch("/main").Id;
                // Base changeset 0 is the parent of the first check-in, which adds a.txt; the
                // second, on top of it, adds b.txt.
                long first = new ChangesetBuilder(Items, Rep.Id, 0)
                    .Add("a.txt", "one\n").CheckIn(mainId, "first").CreatedChangesetId;
                return new ChangesetBuilder(Items, Rep.Id, first)
                    .Add("b.txt", "two\n").CheckIn(mainId, "second").CreatedChangesetId;
            }

            internal BranchInfo GetBranch(string name)
            {
                return Get<IBranchHandler>("BranchHandler").GetBranchInfoByName(Rep.Id, name);
            }

            internal string[] GetTreeNames(long csetId)
            {
                // The tree is requested recursively, but only the names of the root's direct
                // children are taken.
                return Items.GetChangesetTree(Rep.Id, csetId, "/", TreeOptions.Recursive).Data
                    .Children.Cast<TreeNode>().Select(n => n.Name).OrderBy(n => n).ToArray();
            }

            internal string ReadContent(long csetId, string name)
            {
                // Single throws when no child of the root has that name.
                return ChangesetBuilder.ReadContent(Items, Rep.Id,
                    Items.GetChangesetTree(Rep.Id, csetId, "/", TreeOptions.Recursive).Data
                        .Children.Cast<TreeNode>().Single(n => n.Name == name).RevInfo);
            }

            internal void Pull(Site src, string branchName)
            {
                Pull(src, src.GetBranch(branchName));
            }

            /// <summary>
            /// Fetches a branch of the source into this repository and waits for its data.
            /// </summary>
            internal void Pull(Site src, BranchInfo branch)
            {
                // Runs on this site's replication handler with the source repository and this
                // repository's id, so data always flows into this site.
                Guid tr = Replication.StartFetch(src.Rep, branch, Rep.Id, Credentials(),
                    FetchOptions.FetchAcls, EnumReplicationSEIDTranslationMode.estmCopy, null);
                Wait(tr, EnumReplicationStatus.DataWritten);
            }

            /// <summary>
            /// Polls the operation of a transaction until it reaches the given status, then
            /// finishes it; a failed operation throws the server's error.
            /// </summary>
            internal void Wait(Guid tr, EnumReplicationStatus end, bool bFinish = true)
            {
                ReplicationStatus status;
                // Sleeps 100 ms before every status read, so even the first poll happens after a
                // pause.
                do
                {
                    Thread.Sleep(100);
                    status = Replication.GetStatus(tr, ReplicationStatus.RequestSource.Client);
                }
                while (status.Status != end && status.Status != EnumReplicationStatus.Error);

                // On Error the transaction is cancelled before the server's exception is rethrown,
                // and it is not finished.
                if (status.Status == EnumReplicationStatus.Error)
                {
                    Replication.Cancel(tr);
                    throw status.ErrorException;
                }

                if (bFinish)
                    Replication.Finish(tr);
            }

            T Get<T>(string handlerName)
            {
                // Every call creates a new proxy for the handler name on this site's port.
                return (T)ServiceLocator.GetRemoteService(new BuildPlasticServer().FromString(
                    "plastic://127.0.0.1:" + mPort), typeof(T), handlerName);
            }

            internal readonly RepositoryInfo Rep;
            internal readonly IItemHandler Items;
            internal readonly IReplicationHandler Replication;
            readonly int mPort;
        }
    }
}

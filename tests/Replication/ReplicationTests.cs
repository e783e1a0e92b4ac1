using System;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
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
            using (ServerProcess b = new ServerProcess())
            using (TestServer a = new TestServer())
            {
                Site siteA = new Site(a.Port, "repa");
                long second = siteA.CheckInTwoChangesets();
                Site siteB = new Site(b.Port, "repb");

                siteB.Pull(siteA, "/main");

                Assert.Equal(new[] { "a.txt", "b.txt" }, siteB.GetTreeNames(second));
            }
        }

        /// <summary>
        /// A repository on one server, reached through the client proxies.
        /// </summary>
        class Site
        {
            internal Site(int port, string repName)
            {
                mPort = port;
                Rep = Get<IRepositoryHandler>("RepositoryHandler").CreateRepository(repName);
                Rep.SetExplicitServer("127.0.0.1:" + port);
                Items = Get<IItemHandler>("ItemHandler");
                Replication = Get<IReplicationHandler>("ReplicationHandler");
            }

            internal long CheckInTwoChangesets()
            {
                long mainId = GetBranch("/main").Id;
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
                return Items.GetChangesetTree(Rep.Id, csetId, "/", TreeOptions.Recursive).Data
                    .Children.Cast<TreeNode>().Select(n => n.Name).OrderBy(n => n).ToArray();
            }

            /// <summary>
            /// Fetches a branch of the source into this repository and waits for the data.
            /// </summary>
            internal void Pull(Site src, string branchName)
            {
                BranchInfo branch = new BranchInfo();
                branch.Name = branchName;
                BranchInfo found = src.GetBranch(branchName);
                if (found != null)
                    branch = found;

                Guid tr = Replication.StartFetch(src.Rep, branch, Rep.Id,
                    new SerializedCredentials(CmCallContext.Current.GetCredentials()),
                    FetchOptions.None, EnumReplicationSEIDTranslationMode.estmCopy, null);
                Wait(tr);
            }

            void Wait(Guid tr)
            {
                ReplicationStatus status;
                do
                {
                    Thread.Sleep(100);
                    status = Replication.GetStatus(tr, ReplicationStatus.RequestSource.Client);
                }
                while (status.Status != EnumReplicationStatus.DataWritten
                    && status.Status != EnumReplicationStatus.Error);

                Replication.Finish(tr);

                if (status.Status == EnumReplicationStatus.Error)
                    throw status.ErrorException;
            }

            T Get<T>(string handlerName)
            {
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

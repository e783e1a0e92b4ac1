/*
 * Checks check-in, trees, file content, history, annotate and diff against a TestServer that each
 * test starts and disposes. Most tests build the same repository through the nested TwoChangesets
 * class. It uses ChangesetBuilder to check in a first changeset on parent 0 and a second on top of
 * the first, and the tests then query that history through the item handler. The xlink test builds
 * its own repository and runs only TryCheckIn on its second round.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Check-in, trees, file data, history and diff, through the client proxies of a server
    /// started by the test.
    /// </summary>
    [Collection("ServerConf")]
    public class ItemTests
    {
        [Fact]
        public void CheckInTwoChangesetsAndReadTheTreeBack()
        {
            using (TestServer server = new TestServer())
            {
                TwoChangesets csets = new TwoChangesets(server);

                // The second tree shows the combined result: readme.txt changed, old.txt now
                // new.txt, gone.txt removed and added.txt new.
                TreeNode tree = csets.GetTree(csets.Second);

                Assert.Equal(
                    new[] { "added.txt", "new.txt", "readme.txt" },
                    tree.Children.Cast<TreeNode>().Select(n => n.Name).OrderBy(n => n));
                Assert.Equal("hello again\n", csets.ReadContent(tree, "readme.txt"));
                Assert.Equal("to move\n", csets.ReadContent(tree, "new.txt"));
            }
        }

        [Fact]
        public void DiffBetweenTwoChangesets()
        {
            using (TestServer server = new TestServer())
            {
                TwoChangesets csets = new TwoChangesets(server);

                // Each of the four operations appears with its own status, and the move is
                // reported under its new path.
                DiffResult diff = csets.Items.Diff(
                    csets.Rep.Id, csets.First, csets.Second, DiffModifiers.None);

                Assert.Equal(
                    new[] { "/added.txt Added", "/gone.txt Deleted", "/new.txt Moved", "/readme.txt Changed" },
                    diff.Diffs.Cast<Difference>().Select(d => d.Path + " " + d.Status).OrderBy(d => d));
            }
        }

        [Fact]
        public void HistoryAndAnnotateOfAFile()
        {
            using (TestServer server = new TestServer())
            {
                TwoChangesets csets = new TwoChangesets(server);
                RevisionInfo readme = csets.GetTree(csets.Second).Children
                    .Cast<TreeNode>().Single(n => n.Name == "readme.txt").RevInfo;

                // readme.txt keeps one item id across both changesets, so its history holds one
                // revision from each.
                HistoryRevision[] history = csets.Items.GetRevisionHistory(csets.Rep.Id, readme.ItemId)
                    .OfType<HistoryRevision>().ToArray();
                Assert.Equal(
                    new[] { csets.First, csets.Second },
                    history.Select(h => h.ChangeSet).OrderBy(c => c));

                AnnotateNode annotate = csets.Items.GetAnnotate(readme);
                Assert.Equal(readme.Id, annotate.RevInfo.Id);
                // The second revision's annotate has exactly one ancestor, the revision from the
                // first changeset.
                Assert.Equal(csets.First, Assert.Single(annotate.Ancestors.Cast<AnnotateNode>()).RevInfo.Changeset);
            }
        }

        [Fact]
        public void CheckInOnAParentThatIsNotTheHeadIsRefused()
        {
            using (TestServer server = new TestServer())
            {
                TwoChangesets csets = new TwoChangesets(server);

                // First is no longer the head of main once Second exists, so the server asks for a
                // merge instead.
                Assert.Throws<CmMergeNeededException>(() =>
                    new ChangesetBuilder(csets.Items, csets.Rep.Id, csets.First)
                        .Change("readme.txt", "from an old parent\n")
                        .CheckIn(csets.MainId, "late"));
            }
        }

        [Fact]
        public void TryCheckInReportsACheckedOutDirectoryWhoseOnlyXlinkIsUnchanged()
        {
            using (TestServer server = new TestServer())
            {
                RepositoryInfo rep = server.CreateRepository("xlinks");
                IItemHandler items = server.Get<IItemHandler>("ItemHandler");
                long mainId = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id).Id;

                Xlink xlink = new Xlink();
                xlink.GUID = Guid.NewGuid();
                xlink.Name = "lib";
                xlink.Root = "/";
                xlink.ChangesetGuid = Guid.NewGuid();
                xlink.RepSpec = new RepositorySpec();
                xlink.RepSpec.Name = "lib";
                xlink.RelativeServer = true;

                // Changeset 0 is the parent for the repository's first check-in, which adds only
                // the xlink at the root.
                long cset = new ChangesetBuilder(items, rep.Id, 0)
                    .WithXlink(xlink, TreeNodeStatus.Added)
                    .CheckIn(mainId, "xlink").CreatedChangesetId;
                long rootItemId = items.GetChangesetTree(
                    rep.Id, cset, "/", TreeOptions.Recursive).Data.RevInfo.ItemId;

                // The root is checked out but the xlink is sent as Normal, so nothing differs from
                // the parent changeset.
                CheckinException[] exceptions = new ChangesetBuilder(items, rep.Id, cset)
                    .CheckOutRoot()
                    .WithXlink(xlink, TreeNodeStatus.Normal)
                    .TryCheckIn(mainId);

                // Two exceptions are expected, one for the root's item id and one for the xlink's
                // GUID. Ordering by "is Guid" puts the long first, so the server's order doesn't
                // matter.
                Assert.Equal(
                    new object[] { rootItemId, xlink.GUID },
                    exceptions.Select(e => e.ItemId).OrderBy(id => id is Guid));
            }
        }

        /// <summary>
        /// A repository with two changesets on main: the first adds three files, the second
        /// changes one, moves one, deletes one and adds another.
        /// </summary>
        class TwoChangesets
        {
            internal TwoChangesets(TestServer server)
            {
                Rep = server.CreateRepository("items");
                Items = server.Get<IItemHandler>("ItemHandler");
                MainId = server.Get<IBranchHandler>("BranchHandler").GetMainBranch(Rep.Id).Id;

                First = new ChangesetBuilder(Items, Rep.Id, 0)
                    .Add("readme.txt", "hello\n")
                    .Add("old.txt", "to move\n")
                    .Add("gone.txt", "to delete\n")
                    .CheckIn(MainId, "first").CreatedChangesetId;

                // This builder reads the tree of First, where readme.txt, old.txt and gone.txt
                // exist for Change, Move and Delete.
                Second = new ChangesetBuilder(Items, Rep.Id, First)
                    .Change("readme.txt", "hello again\n")
                    .Move("old.txt", "new.txt")
                    .Delete("gone.txt")
                    .Add("added.txt", "added\n")
                    .CheckIn(MainId, "second").CreatedChangesetId;
            }

            internal TreeNode GetTree(long csetId)
            {
                // The tree is read recursively from the root at the given changeset.
                return Items.GetChangesetTree(Rep.Id, csetId, "/", TreeOptions.Recursive).Data;
            }

            internal string ReadContent(TreeNode tree, string name)
            {
                // Single throws if the name is missing from the root or appears more than once.
                return ChangesetBuilder.ReadContent(Items, Rep.Id,
                    tree.Children.Cast<TreeNode>().Single(n => n.Name == name).RevInfo);
            }

            internal readonly RepositoryInfo Rep;
            internal readonly IItemHandler Items;
            internal readonly long MainId;
            internal readonly long First;
            internal readonly long Second;
        }
    }
}

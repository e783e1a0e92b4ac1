/*
 * Exercises changeset operations on a live TestServer through the item and branch handler proxies:
 * a shelve, deletes and a move. Each test starts its own server. Through Repo it then builds a
 * main branch with two changesets: First adds file.txt and Second changes it. The tests then check
 * branch heads, branch ids and file contents as the server reads them back. The class sits in the
 * ServerConf collection, so it never runs alongside another server started by a test in this
 * process.
 */
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Shelves, deleting and moving changesets, through the client proxies
    /// of a server started by the test.
    /// </summary>
    [Collection("ServerConf")]
    public class ChangesetOperationTests
    {
        [Fact]
        public void ShelveOfPendingChangesReadsBackAndLeavesTheHead()
        {
            using (TestServer server = new TestServer())
            {
                Repo repo = new Repo(server);

                // Checked in with -1 as its branch and based on Second, the changeset is stored
                // apart from main: it holds the change, yet main's head must stay at Second.
                long shelve = new ChangesetBuilder(repo.Items, repo.Rep.Id, repo.Second)
                    .Change("file.txt", "shelved\n")
                    .CheckIn(-1, "shelve").CreatedChangesetId;

                Assert.Equal("shelved\n", repo.ReadFile(shelve));
                Assert.Equal(repo.Second, repo.Head(repo.MainId));

                // Deleting the shelve returns true and leaves no changeset info for its id.
                Assert.True(repo.Items.DeleteChangeset(repo.Rep.Id, shelve));
                Assert.Null(repo.Items.GetChangesetInfo(repo.Rep.Id, shelve));
            }
        }

        [Fact]
        public void DeleteTheLastChangesetOfABranch()
        {
            using (TestServer server = new TestServer())
            {
                Repo repo = new Repo(server);

                // Second is main's head and has no child, so it can be deleted; main's head falls
                // back to First, whose content is still one.
                Assert.True(repo.Items.DeleteChangeset(repo.Rep.Id, repo.Second));

                Assert.Equal(repo.First, repo.Head(repo.MainId));
                Assert.Equal("one\n", repo.ReadFile(repo.First));
            }
        }

        [Fact]
        public void DeleteOfAChangesetWithAChildIsRefused()
        {
            using (TestServer server = new TestServer())
            {
                Repo repo = new Repo(server);

                // First has Second as its child, so the delete returns false instead of throwing,
                // and First can still be read.
                Assert.False(repo.Items.DeleteChangeset(repo.Rep.Id, repo.First));

                Assert.Equal(repo.First, repo.Items.GetChangesetInfo(repo.Rep.Id, repo.First).ChangesetId);
            }
        }

        [Fact]
        public void MoveTheLastChangesetToANewChildBranch()
        {
            using (TestServer server = new TestServer())
            {
                Repo repo = new Repo(server);
                // The new branch starts at First, the parent of Second, so Second can be moved
                // onto it.
                BranchInfo child = new BranchInfo("moved");
                child.RepId = repo.Rep.Id;
                child.ParentBranch = repo.MainId;
                child.Changeset = repo.First;
                long childId = repo.Branches.CreateBranch(child).Id;

                repo.Items.MoveChangeset(repo.Rep.Id, repo.Second, childId);

                // After the move, Second belongs to the child branch and is its head, while main's
                // head goes back to First.
                Assert.Equal(childId, repo.Items.GetChangesetInfo(repo.Rep.Id, repo.Second).BranchId);
                Assert.Equal(repo.Second, repo.Head(childId));
                Assert.Equal(repo.First, repo.Head(repo.MainId));
            }
        }

        /// <summary>
        /// A repository whose main branch has two changesets changing file.txt.
        /// </summary>
        class Repo
        {
            internal Repo(TestServer server)
            {
                Rep = server.CreateRepository("csets");
                Items = server.Get<IItemHandler>("ItemHandler");
                Branches = server.Get<IBranchHandler>("BranchHandler");
                MainId = Branches.GetMainBranch(Rep.Id).Id;

                // Each builder is given the changeset its tree starts from: 0 for First, then
                // First for Second.
                First = new ChangesetBuilder(Items, Rep.Id, 0)
                    .Add("file.txt", "one\n").CheckIn(MainId, "first").CreatedChangesetId;
                Second = new ChangesetBuilder(Items, Rep.Id, First)
                    .Change("file.txt", "two\n").CheckIn(MainId, "second").CreatedChangesetId;
            }

            internal long Head(long branchId)
            {
                // A branch's head is read as the Changeset field of its info.
                return Branches.GetBranchInfo(Rep.Id, branchId).Changeset;
            }

            internal TreeNode GetFile(long csetId)
            {
                // The tree is read recursively from the root. Single fails the test if file.txt is
                // missing from the root's children or appears there twice.
                return Items.GetChangesetTree(Rep.Id, csetId, "/", TreeOptions.Recursive).Data
                    .Children.Cast<TreeNode>().Single(n => n.Name == "file.txt");
            }

            internal string ReadFile(long csetId)
            {
                return ChangesetBuilder.ReadContent(Items, Rep.Id, GetFile(csetId).RevInfo);
            }

            internal readonly RepositoryInfo Rep;
            internal readonly IItemHandler Items;
            internal readonly IBranchHandler Branches;
            internal readonly long MainId;
            internal readonly long First;
            internal readonly long Second;
        }
    }
}

/*
 * Checks merge-to on a live TestServer. Branches builds a base changeset on main, a task branch
 * from it with one change, and a later change on main. MergeTaskToMain then asks the server to
 * merge task into main's head with conflicts solved on the server. Edits to different lines of a
 * text file are combined, and edits to the same line are refused with a key message. For a .cs
 * file, the result shows the declarations merged rather than the lines. Results are read back by
 * file name from the tree of the changeset the merge created.
 */
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Merge-to of a child branch into main on the server, through the client proxies.
    /// </summary>
    [Collection("ServerConf")]
    public class MergeTests
    {
        [Fact]
        public void MergeToWithChangesOnBothSidesOfATextFile()
        {
            using (TestServer server = new TestServer())
            {
                // Task changes the first line and main the last, so the merge keeps both: A, b, C.
                Branches branches = new Branches(server, "a\nb\nc\n", "A\nb\nc\n", "a\nb\nC\n");

                MergeToResult result = branches.MergeTaskToMain();

                Assert.Equal("A\nb\nC\n", branches.ReadContent(result.CreatedChangesetId));
            }
        }

        [Fact]
        public void MergeToWithAConflictOnATextFileIsRefused()
        {
            using (TestServer server = new TestServer())
            {
                // Both sides rewrite the middle line differently, and the server cannot combine
                // them.
                Branches branches = new Branches(server, "a\nb\nc\n", "a\nB1\nc\n", "a\nB2\nc\n");

                // The refusal comes as a CmException, not as a result listing conflicts.
                CmException error = Assert.Throws<CmException>(() => branches.MergeTaskToMain());

                Assert.Equal("MERGE_TO_FOUND_CONFLICTS", error.KeyMessage);
            }
        }

        [Fact]
        public void MergeToOfACSharpFileIsSemantic()
        {
            using (TestServer server = new TestServer())
            {
                // Base has M1 then M2, task swaps them, and main changes the 1 in M1 to 10.
                Branches branches = new Branches(server, "code.cs",
                    CLASS_START + M1 + "\n" + M2 + CLASS_END,
                    CLASS_START + M2 + "\n" + M1 + CLASS_END,
                    CLASS_START + M1.Replace("1;", "10;") + "\n" + M2 + CLASS_END);

                // The expected text has M2 first, as moved on task, and M1 carrying main's edit.
                // Doubled newlines are collapsed before the comparison, so only the order and
                // content of the methods count.
                MergeToResult result = branches.MergeTaskToMain();

                // The move on task and the edit on main touch the same lines, which a text merge
                // reports as a conflict; the merge of the declarations keeps both.
                Assert.Equal(
                    CLASS_START + M2 + M1.Replace("1;", "10;") + CLASS_END,
                    branches.ReadContent(result.CreatedChangesetId).Replace("\n\n", "\n"));
            }
        }

        const string CLASS_START = "class C\n{\n";
        const string CLASS_END = "}\n";
        /// <summary>
        /// M1 and M2 each end in a newline, and the tests join them with one more, which leaves a
        /// blank line between the methods.
        /// </summary>
        const string M1 = "    void M1()\n    {\n        int a = 1;\n    }\n";
        const string M2 = "    void M2()\n    {\n        int b = 2;\n    }\n";

        /// <summary>
        /// A main branch whose first changeset adds file.txt, a child branch "task" from it with
        /// one change to the file, and a later change to the file on main.
        /// </summary>
        class Branches
        {
            /// <summary>
            /// The text tests all use file.txt.
            /// </summary>
            internal Branches(TestServer server, string baseText, string taskText, string mainText)
                : this(server, "file.txt", baseText, taskText, mainText)
            {
            }

            internal Branches(
                TestServer server, string fileName, string baseText, string taskText, string mainText)
            {
                mFileName = fileName;

                Rep = server.CreateRepository("merges");
                Items = server.Get<IItemHandler>("ItemHandler");
                IBranchHandler branchHandler = server.Get<IBranchHandler>("BranchHandler");
                MainId = branchHandler.GetMainBranch(Rep.Id).Id;

                // Base is the first changeset of main, built from changeset 0.
                long baseCset = new ChangesetBuilder(Items, Rep.Id, 0)
                    .Add(fileName, baseText).CheckIn(MainId, "base").CreatedChangesetId;

                BranchInfo task = new BranchInfo("task");
                task.RepId = Rep.Id;
                task.ParentBranch = MainId;
                task.Changeset = baseCset;
                // Task branches off main at base, so base is the common ancestor of the task and
                // main changesets.
                long taskId = branchHandler.CreateBranch(task).Id;

                // Both later changesets are built on base, so each side changes the file from the
                // same text.
                TaskCset = new ChangesetBuilder(Items, Rep.Id, baseCset)
                    .Change(fileName, taskText).CheckIn(taskId, "on task").CreatedChangesetId;
                MainCset = new ChangesetBuilder(Items, Rep.Id, baseCset)
                    .Change(fileName, mainText).CheckIn(MainId, "on main").CreatedChangesetId;
            }

            internal MergeToResult MergeTaskToMain()
            {
                // The source is task's changeset, and the destination is main's head on the main
                // branch. SolveConflictsInServer has the server resolve what it can; a conflict it
                // cannot resolve ends in the MERGE_TO_FOUND_CONFLICTS error the second test
                // expects.
                MergeSource source = new MergeSource();
                source.repInfo = Rep;
                source.srcCsetId = TaskCset;
                source.dstCsetId = MainCset;
                source.dstBrId = MainId;
                source.mergeOptions = MergeOptions.Recursive | MergeOptions.StartingMerge |
                    MergeOptions.SolveConflictsInServer;

                // The source goes to the proxy wrapped in a SerializedMergeSource, and the merge
                // changeset's comment is merge task.
                return Items.MergeTo(new SerializedMergeSource(source), "merge task");
            }

            internal string ReadContent(long csetId)
            {
                TreeNode tree = Items.GetChangesetTree(
                    Rep.Id, csetId, "/", TreeOptions.Recursive).Data;

                // Single fails unless exactly one root child has the file's name.
                return ChangesetBuilder.ReadContent(Items, Rep.Id,
                    tree.Children.Cast<TreeNode>().Single(n => n.Name == mFileName).RevInfo);
            }

            readonly string mFileName;

            internal readonly RepositoryInfo Rep;
            internal readonly IItemHandler Items;
            internal readonly long MainId;
            internal readonly long TaskCset;
            internal readonly long MainCset;
        }
    }
}

/*
 * Records, for each pushed git commit, which git objects that commit introduced, and maps Plastic
 * revision IDs to git SHAs. The object list comes from diffing the commit's tree against its first
 * parent in the git database. When that is not possible, the Plastic tree is walked instead and
 * every revision that has a mapping is collected. mRevsMapped is kept per instance, so each
 * revision ID is saved at most once per mapper, even across commits.
 */
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.LogWrapper;
using Codice.CM.Common.Tree;

using Codice.Foreign;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.BaseCommands.Sync.Storage;

namespace Codice.GitRepo
{
    internal class GitPushTreeMapper : GitChangesetPuller.ICommitTreeMapper
    {
        public GitPushTreeMapper(
            SyncStorage storage, ObjectDatabase gitDatabase, CommitObjectsStorage commitObjectsStorage)
        {
            mSyncStorage = storage;
            mGitDatabase = gitDatabase;
            mCommitObjectsStorage = commitObjectsStorage;
        }

        public void MapTrees(
            string commit, TreeNode tree, TreeForeignNode foreignTree,
            Dictionary<string, long> reusedToAddedRevs)
        {
            // Reference trees and missing Plastic trees still get an entry, with an empty object
            // list.
            if (foreignTree.IsReference || tree == null)
            {
                mCommitObjectsStorage.SaveCommitObjects(commit, new List<ObjectId>());
                return;
            }

            List<string> commitObjects = GetNewCommitObjectsFromGitPackage(commit);

            if (commitObjects != null)
            {
                mCommitObjectsStorage.SaveCommitObjects(commit, commitObjects);
                MapRevision(tree.RevInfo.Id, foreignTree.Revision);
                // commitObjects is passed as null here so that MapNodes only saves revision
                // mappings; the object list already came from the git diff.
                MapNodes(string.Empty, tree, foreignTree, null, reusedToAddedRevs);
                return;
            }

            mLog.InfoFormat(
                "The new commit objects for commit '{0}' will be calculated based on " +
                "plastic information", commit);

            // In the fallback the list holds the root tree and every mapped descendant, not only
            // the objects that are new in this commit.
            commitObjects = new List<string>();

            MapRevision(tree.RevInfo.Id, foreignTree.Revision);
            commitObjects.Add(foreignTree.Revision);
            MapNodes(string.Empty, tree, foreignTree, commitObjects, reusedToAddedRevs);

            mCommitObjectsStorage.SaveCommitObjects(commit, commitObjects);
        }

        /// <summary>
        /// Builds child paths by joining names with "/", starting from an empty path; for example,
        /// "" becomes "/src" and then "/src/main.cs". A child without a revision mapping is skipped
        /// along with its whole subtree.
        /// </summary>
        void MapNodes(
            string path, TreeNode tree, TreeForeignNode foreignTree,
            List<string> commitObjects,
            Dictionary<string, long> reusedToAddedRevs)
        {
            if (tree.ChildrenCount == 0)
                return;

            foreach (TreeNode child in tree.Children)
            {
                // Xlink children are skipped and are neither mapped nor added to the object list.
                if (XlinkTreeNode.IsXlinkNode(child))
                    continue;

                // When the foreign tree has no matching child, null is passed on; revision lookup
                // then relies on the path and the stored mappings.
                TreeForeignNode foreignChild = foreignTree == null ?
                    null : foreignTree.GetChildByName(child.Name);
                string childPath = path + "/" + child.Name;
                string revision = RevisionTreeMapper.GetRevisionMapping(
                    foreignChild, childPath, reusedToAddedRevs, mSyncStorage);

                if (ForeignRevision.IsNullOrEmpty(revision))
                    continue;

                if (commitObjects != null)
                    commitObjects.Add(revision);

                MapRevision(child.RevInfo.Id, revision);

                if (child.HasChildren)
                    MapNodes(childPath, child, foreignChild, commitObjects, reusedToAddedRevs);
            }
        }

        /// <summary>
        /// The first revision saved for an ID wins for the lifetime of this mapper; later calls
        /// with the same ID are ignored.
        /// </summary>
        void MapRevision(long revId, string revision)
        {
            if (mRevsMapped.Contains(revId))
                return;

            mRevsMapped.Add(revId);

            mSyncStorage.SaveRevisionMapping(revId, revision);
        }

        /// <summary>
        /// Returns null when the commit is not in the database, has no parent, its first parent's
        /// tree cannot be read, or the tree walk throws. For merges only the first parent is
        /// compared.
        /// </summary>
        List<string> GetNewCommitObjectsFromGitPackage(string commitSha)
        {
            Commit commit = mGitDatabase.Lookup(new ObjectId(commitSha), GitObjectType.Commit)
                as Commit;

            if (commit is null)
                return null;

            Commit firstParent = null;

            foreach (Commit parent in commit.Parents)
            {
                firstParent = parent;
                break;
            }

            if (firstParent is null)
                return null;

            LibGit2Sharp.Tree tree = commit.Tree;

            LibGit2Sharp.Tree parentTree = null;
            try
            {
                parentTree = firstParent.Tree;
            }
            catch
            {
                mLog.DebugFormat("the parent tree is not in the package. commit {0}.", firstParent.Sha);
            }

            if (tree is null || parentTree is null)
                return null;

            try
            {
                return GitTreeWalker.GetNewShas(parentTree, tree);
            }
            catch (System.Exception ex)
            {
                mLog.WarnFormat(
                    "libgit2sharp failed walking trees to calculate the new shas in commit '{0}'. " +
                    "Error: {1}",
                    commitSha, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                return null;
            }
        }

        SyncStorage mSyncStorage;
        ObjectDatabase mGitDatabase;
        CommitObjectsStorage mCommitObjectsStorage;

        HashSet<long> mRevsMapped = new HashSet<long>();

        static ILog mLog = LogManager.GetLogger("Git");
    }
}

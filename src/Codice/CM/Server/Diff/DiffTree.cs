/*
 * Compares a source and a destination tree and sorts the differences into modified, added, deleted
 * and moved arrays kept on the instance. Identical roots return at once, and missing roots or
 * roots with different item ids are handled directly as whole-subtree adds or deletes. Otherwise
 * DiffTrees walks both trees, matching children by item id; unmatched destination children go into
 * a potential-add list and leftover source children into a potential-delete list. After the walk
 * both lists are exploded into their descendants. Each potential delete found again among the adds
 * becomes a move and is diffed recursively, the remaining adds and deletes are emitted, and moves
 * and deletes are converted to destination paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    public class DiffTree
    {
        /// <summary>
        /// Same as Diff, but a changed directory node also gets its own Modified entry rather than
        /// only the changes found beneath it.
        /// </summary>
        public void DiffIncludingChangedDirectories(
            TreeNode src,
            TreeNode dst)
        {
            Diff(src, dst, true);
        }

        public void Diff(
            TreeNode src,
            TreeNode dst)
        {
            Diff(src, dst, false);
        }

        /// <summary>
        /// Results accumulate in the four result arrays and mUnfilteredDeleted, which are never
        /// cleared, so running a second diff on the same instance adds to the earlier results.
        /// </summary>
        void Diff(
            TreeNode src,
            TreeNode dst,
            bool bIncludeChangedDirectories)
        {
            // Reference equality: the same node object, or two nulls, yields no differences.
            if (src == dst)
                return;

            if (src == null)
            {
                GenerateAddedSubtreeDiffs(dst);
                return;
            }

            if (dst == null)
            {
                GenerateDeletedSubtreeDiffs(src);
                return;
            }

            // Different root items are not compared further: the whole source is one Deleted entry
            // and every destination node gets an Added entry.
            if (!src.ItemId.Equals(dst.ItemId))
            {
                GenerateFullyChangedSubtreeDiffs(src, dst);
                return;
            }

            mPotentialDelete = new PotentialList();
            mPotentialAdd = new PotentialList();
            mMovedByItem = new Dictionary<object, DiffMoved>();

            // Records the parent item id of every source item met during the walk; the root gets
            // null so later path conversions stop there.
            ParentItemCache srcParents = new ParentItemCache(src);
            srcParents.SetItemParent(src.ItemId, null);

            DiffTrees(
                new TreeNodeWithPath("/", -1, src),
                new TreeNodeWithPath("/", -1, dst),
                false,
                srcParents,
                bIncludeChangedDirectories);

            // Adds every descendant of each potential entry to the same list, so an item moved
            // deep inside an added or deleted folder can still be paired by item id.
            PotentialListOperations.ExplodeList(
                mPotentialAdd.GetClonedList(), mPotentialAdd);
            PotentialListOperations.ExplodeList(
                mPotentialDelete.GetClonedList(), mPotentialDelete);

            ArrayList allDeleted = new ArrayList();

            // A potential delete whose item id is also among the potential adds is a move.
            // DiffTrees with bClean true removes the pair, and when revisions match their exploded
            // descendants, from both lists, so the loop shrinks both lists as it runs.
            while (!mPotentialDelete.Empty)
            {
                TreeNodeWithPath deleted = mPotentialDelete.GetAndRemoveFirst();
                // Unmatched and moved nodes alike get their parent recorded, so their source paths
                // can be resolved during the conversions below.
                srcParents.SetItemParent(
                    deleted.Node.ItemId, deleted.ParentItemId);

                TreeNodeWithPath added = mPotentialAdd.FindNode(deleted.Node);

                if (added == null)
                {
                    allDeleted.Add(deleted);
                    continue;
                }

                // first we lose path info as we may have exploded the node
                AddMove(deleted, added);

                // here we restore the actual path that we lost previously
                deleted.Path = added.Path;

                // finally, we need to recurse through the node to
                // find any changes within the subtree
                DiffTrees(
                    deleted,
                    added,
                    true,
                    srcParents,
                    bIncludeChangedDirectories);
            }

            // Must run after the move loop, because adds that were paired as moves are skipped by
            // item id.
            CalcualteAddedDifferences();

            mDeleted = GetCleanListOfDeleted(allDeleted);

            // Both conversions read mMovedByItem and srcParents, which is why the working state is
            // only dropped afterwards.
            DiffPathsConverter.ConvertSourceMovesToDestinationPath(
                mMoved, mMovedByItem, srcParents);
            DiffPathsConverter.ConvertDeletesToDestinationPath(
                mDeleted, mMovedByItem, srcParents);

            // Only the result arrays and mUnfilteredDeleted survive the call; the getters and
            // IsDeleted read those.
            mPotentialDelete = null;
            mPotentialAdd = null;
            mMovedByItem = null;
        }

        public DifferenceArray GetModified()
        {
            return mModified;
        }

        public DifferenceArray GetAdded()
        {
            return mAdded;
        }

        public DifferenceArray GetDeleted()
        {
            return mDeleted;
        }

        public DifferenceArray GetMoved()
        {
            return mMoved;
        }

        public DifferenceArray GetAll()
        {
            return DiffSorter.GetUnsortedDiffs(
                mModified, mAdded, mDeleted, mMoved);
        }

        public int GetCount()
        {
            return mModified.Count + mAdded.Count
                + mDeleted.Count + mMoved.Count;
        }

        /// <summary>
        /// Unlike GetAll, the entries are ordered by DiffSorter against src.
        /// </summary>
        public DifferenceArray GetDiffsForApplying(TreeNode src)
        {
            return DiffSorter.GetSortedDiffs(
                src, mModified, mAdded, mDeleted, mMoved);
        }

        /// <summary>
        /// A null on either side always counts as a different target; otherwise XlinkChangedChecker
        /// decides.
        /// </summary>
        internal static bool IsSameXlinkTarget(Xlink xlink1, Xlink xlink2)
        {
            if (xlink1 == null || xlink2 == null)
                return false;

            return !XlinkChangedChecker.IsChanged(xlink1, xlink2);
        }

        /// <summary>
        /// Merges externally computed differences into the result arrays through AddDifference's
        /// filtering.
        /// </summary>
        internal void AddPendingDifferences(
            IList pendingDifferences)
        {
            if (pendingDifferences == null)
                return;

            foreach(Difference diff in pendingDifferences)
                AddDifference(diff);
        }

        /// <summary>
        /// Answers from every deleted node, including those nested under another deleted node that
        /// GetCleanListOfDeleted left out.
        /// </summary>
        internal bool IsDeleted(object itemId)
        {
            return mUnfilteredDeleted.ContainsKey(itemId);
        }

        /// <summary>
        /// Walks up through deleted parents and returns the topmost deleted ancestor. Example: item
        /// 5 deleted under 3, 3 deleted under 1, 1 not deleted: 5 then 3 are found, 1 misses, so 3
        /// is returned. An item that is not deleted returns itself.
        /// </summary>
        internal object GetRootOfDeleted(object itemId)
        {
            TreeNodeWithPath found = null;
            object previousItemId = itemId;

            do
            {
                if (!mUnfilteredDeleted.TryGetValue(itemId, out found))
                    return previousItemId;

                previousItemId = itemId;
                itemId = found.ParentItemId;

                // this was the initial revision so path is not
                // supposed to be deleted anyway
                if (previousItemId.Equals(itemId))
                    return previousItemId;

            } while (found != null);

            return itemId;
        }

        /// <summary>
        /// Moves are kept as they are, and added and deleted changes go to their arrays. A Changed
        /// entry is kept only when it is an xlink change; any other status or type is dropped.
        /// </summary>
        void AddDifference(Difference diff)
        {
            if (diff is DiffMoved)
            {
                mMoved.Add(diff);
                return;
            }

            if (!(diff is DiffChanged))
                return;

            DiffChanged local = (DiffChanged)diff;

            switch(local.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    mAdded.Add(diff);
                    return;

                case Difference.DiffNodeStatus.Deleted:
                    mDeleted.Add(diff);
                    return;

                case Difference.DiffNodeStatus.Changed:
                    if (!(diff is DiffXlinkChanged))
                        return;

                    mModified.Add(diff);
                    return;
            }
        }

        /// <summary>
        /// Recursively compares a matched source and destination pair. bClean is false on the first
        /// walk from the roots and true when diffing a detected move; in that mode the pair leaves
        /// the potential lists and new potentials are exploded at once, since the global explode
        /// step has already run.
        /// </summary>
        void DiffTrees(
            TreeNodeWithPath src,
            TreeNodeWithPath dst,
            bool bClean,
            ParentItemCache srcParents,
            bool bIncludeChangedDirs)
        {
            if (bClean)
            {
                mPotentialDelete.Remove(src);
                mPotentialAdd.Remove(dst);

                // When both sides have the same revision id, or both have none, their exploded
                // descendants are removed from both lists, so they are neither paired nor reported
                // later.
                if (AreSameRevision(src, dst))
                {
                    PotentialListOperations.CleanExploded(mPotentialAdd, dst.Node);
                    PotentialListOperations.CleanExploded(mPotentialDelete, src.Node);
                }
            }

            // Files, plus xlinks and other nodes without revision info, are compared as leaves.
            if (!IsDirectory(dst))
            {
                DiffFileNode(src, dst);
                return;
            }

            // For an unchanged directory the children are not visited at all, only its protection
            // is compared.
            bool bCheckChildren = IsNodeChanged(src, dst);

            DiffDirectoryNode(src, dst, bCheckChildren && bIncludeChangedDirs);

            if (!bCheckChildren)
                return;

            // Matched entries are removed from this map during the loop, so what remains
            // afterwards is exactly the source-only children.
            Dictionary<object, TreeNode> srcChildren = GetSrcChildren(src.Node);

            if (dst.Node.Children != null)
            {
                foreach (TreeNode dstChild in dst.Node.Children)
                {
                    TreeNode found = FindNode(
                        srcChildren, dstChild);

                    TreeNodeWithPath dstNodeWithPath = new TreeNodeWithPath(
                        ConcatPath(dst.Path, dstChild.Name),
                        dst.Node.RevInfo.ItemId,
                        dstChild);

                    if (found == null)
                    {
                        // A destination-only child becomes a potential add unless its item is
                        // already recorded as a move.
                        if (!IsMoved(dstNodeWithPath.Node))
                            PotentialListOperations.AddPotentialAdd(
                                mPotentialAdd, dstNodeWithPath, bClean);

                        continue;
                    }

                    srcParents.SetItemParent(found.ItemId, src.Node.ItemId);

                    srcChildren.Remove(found.ItemId);

                    TreeNodeWithPath srcChild = new TreeNodeWithPath(
                        ConcatPath(src.Path, found.Name),
                        src.Node.RevInfo.ItemId,
                        found);

                    // The same item under the same parent with a new name is a rename, and its
                    // contents are still compared below.
                    if (found.Name != dstChild.Name)
                        AddRename(srcChild, dstNodeWithPath);

                    DiffTrees(
                        srcChild,
                        dstNodeWithPath,
                        bClean, srcParents,
                        bIncludeChangedDirs);
                }
            }

            // Leftover source children become potential deletes; the path joins the destination
            // parent path with the source name, and the parent item id comes from the destination
            // directory, which is the same item as the source directory.
            foreach (TreeNode srcChild in srcChildren.Values)
            {
                string srcPath = ConcatPath(dst.Path, srcChild.Name);

                PotentialListOperations.AddPotentialDelete(mPotentialDelete,
                    srcPath, dst.Node.RevInfo.ItemId, srcChild, bClean);
            }
        }

        /// <summary>
        /// A content change takes precedence; a protection-only difference is reported only when
        /// the content is unchanged.
        /// </summary>
        void DiffFileNode(
            TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            if (IsNodeChanged(src, dst))
            {
                AddModified(src, dst);
                return;
            }

            if (!IsFsProtectionChanged(src, dst))
                return;

            AddOnlyFsProtectionChanged(src, dst);
        }

        void DiffDirectoryNode(
            TreeNodeWithPath src, TreeNodeWithPath dst, bool bAddDirectoryChange)
        {
            if (bAddDirectoryChange)
            {
                AddModified(src, dst);
                return;
            }

            if (!IsFsProtectionChanged(src, dst))
                return;

            AddOnlyFsProtectionChanged(src, dst);
        }

        Dictionary<object, TreeNode> GetSrcChildren(TreeNode srcNode)
        {
            Dictionary<object, TreeNode> srcChildren = new Dictionary<object, TreeNode>();

            if (!srcNode.HasChildren)
                return srcChildren;

            foreach(TreeNode child in srcNode.Children)
                srcChildren[child.ItemId] = child;

            return srcChildren;
        }

        void AddOnlyFsProtectionChanged(
            TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            DiffChanged diff = DiffBuilder.BuildFsProtectionChanged(
                src, dst);

            if (diff == null)
                return;

            mModified.Add(diff);
        }

        bool IsFsProtectionChanged(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            return src.Node.ItemFSProtection != dst.Node.ItemFSProtection;
        }

        /// <summary>
        /// With source revision info, TreeNode.NodeChanged decides. Without it the source is read
        /// as an xlink: no xlink counts as changed, otherwise the xlink targets are compared.
        /// </summary>
        bool IsNodeChanged(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            if (src.Node.RevInfo != null)
                return dst.Node.NodeChanged(src.Node);

            Xlink srcXlink = DiffBuilder.GetXlink(src);
            if (srcXlink == null)
                return true;

            Xlink dstXlink = DiffBuilder.GetXlink(dst);
            return !IsSameXlinkTarget(srcXlink, dstXlink);
        }

        /// <summary>
        /// Nodes without revision info, such as xlinks, never count as directories here.
        /// </summary>
        bool IsDirectory(TreeNodeWithPath node)
        {
            return node.Node.RevInfo != null && node.Node.IsDirectory();
        }

        void AddMove(TreeNodeWithPath deleted, TreeNodeWithPath added)
        {
            DiffMoved diff = DiffBuilder.BuildMove(
                deleted, added);

            AddMoved(diff);
        }

        void AddRename(TreeNodeWithPath deleted, TreeNodeWithPath added)
        {
            DiffMoved diff = DiffBuilder.BuildRename(
                deleted, added);

            AddMoved(diff);
        }

        /// <summary>
        /// Indexing the move by item id lets IsMoved and CalcualteAddedDifferences keep the same
        /// item from also being reported as added.
        /// </summary>
        void AddMoved(DiffMoved moved)
        {
            mMoved.Add(moved);

            mMovedByItem.Add(moved.ItemId, moved);
        }

        void AddModified(
            TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            // DiffBuilder may return null, in which case nothing is recorded.
            DiffChanged diff = DiffBuilder.BuildModified(
                src, dst);

            if (diff == null)
                return;

            mModified.Add(diff);
        }

        /// <summary>
        /// Every deleted node is indexed first; then only deletions whose parent is not itself
        /// deleted are emitted. A deleted folder therefore yields one entry: deleting /a with child
        /// /a/b emits only /a.
        /// </summary>
        DifferenceArray GetCleanListOfDeleted(ArrayList allDeleted)
        {
            foreach (TreeNodeWithPath deleted in allDeleted)
                mUnfilteredDeleted[deleted.Node.ItemId] = deleted;

            DifferenceArray cleanedDeleted = new DifferenceArray();

            foreach (TreeNodeWithPath deleted in allDeleted)
            {
                if (mUnfilteredDeleted.ContainsKey(deleted.ParentItemId))
                    continue;

                cleanedDeleted.Add(DiffBuilder.BuildDeleted(deleted));
            }

            return cleanedDeleted;
        }

        /// <summary>
        /// The remaining potential adds become Added entries with their destination paths, except
        /// those whose item was paired as a move.
        /// </summary>
        void CalcualteAddedDifferences()
        {
            if (mPotentialAdd.Empty)
                return;

            foreach (TreeNodeWithPath pendingAdd in mPotentialAdd.GetClonedList())
            {
                if (mMovedByItem.ContainsKey(pendingAdd.Node.ItemId))
                    continue;

                mAdded.Add(DiffBuilder.BuildAdded(pendingAdd));
            }
        }

        TreeNode FindNode(Dictionary<object, TreeNode> childrenByItem, TreeNode nodeToFind)
        {
            TreeNode found;
            if (childrenByItem.TryGetValue(nodeToFind.ItemId, out found))
                return found;

            return null;
        }

        bool IsMoved(TreeNode node)
        {
            return mMovedByItem.ContainsKey(node.ItemId);
        }

        /// <summary>
        /// Two nodes without revision info count as the same revision; one with and one without
        /// never do.
        /// </summary>
        bool AreSameRevision(TreeNodeWithPath src, TreeNodeWithPath dst)
        {
            if (src.Node.RevInfo != null && dst.Node.RevInfo != null)
                return src.Node.RevInfo.Id == dst.Node.RevInfo.Id;
            else
                return src.Node.RevInfo == null && dst.Node.RevInfo == null;
        }

        void GenerateFullyChangedSubtreeDiffs(TreeNode src, TreeNode dst)
        {
            mDeleted.Add(DiffBuilder.BuildDeleted(
                new TreeNodeWithPath("/",-1,src)));

            GenerateAddedSubtreeDiffs(dst);
        }

        /// <summary>
        /// Breadth-first: each destination node, root first, becomes one Added entry, with its path
        /// built from its parent's path and its parent item id taken from the parent's revision.
        /// </summary>
        void GenerateAddedSubtreeDiffs(TreeNode dst)
        {
            Queue<TreeNodeWithPath> added = new Queue<TreeNodeWithPath>();
            added.Enqueue(new TreeNodeWithPath("/", -1, dst));

            while (added.Count > 0)
            {
                TreeNodeWithPath node = added.Dequeue();

                mAdded.Add(DiffBuilder.BuildAdded(node));

                if (!node.Node.HasChildren)
                    continue;

                long itemId = node.Node.RevInfo.ItemId;
                foreach (TreeNode child in node.Node.Children)
                {
                    added.Enqueue(new TreeNodeWithPath(
                        ConcatPath(node.Path, child.Name), itemId, child));
                }
            }
        }

        /// <summary>
        /// Only the root is emitted, matching the collapsed form that GetCleanListOfDeleted
        /// produces for nested deletes.
        /// </summary>
        void GenerateDeletedSubtreeDiffs(TreeNode src)
        {
            mDeleted.Add(DiffBuilder.BuildDeleted(
                new TreeNodeWithPath("/", -1, src)));
        }

        static string ConcatPath(string cmpath, string name)
        {
            return MergePathOperations.CombineCmPath(cmpath, name);
        }

        DifferenceArray mModified = new DifferenceArray();
        DifferenceArray mAdded = new DifferenceArray();
        DifferenceArray mDeleted = new DifferenceArray();
        DifferenceArray mMoved = new DifferenceArray();

        /// <summary>
        /// Every deleted node keyed by item id, kept after Diff so IsDeleted and GetRootOfDeleted
        /// can answer.
        /// </summary>
        Dictionary<object, TreeNodeWithPath> mUnfilteredDeleted =
            new Dictionary<object, TreeNodeWithPath>();

        /// <summary>
        /// Working state that exists only during the private Diff.
        /// </summary>
        PotentialList mPotentialDelete;
        PotentialList mPotentialAdd;
        Dictionary<object, DiffMoved> mMovedByItem;
    }
}

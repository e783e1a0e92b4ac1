/*
 * Replays differences onto a merge tree and gives intermediate file conflicts new virtual
 * revisions, using the path resolver, tree operations, node finder and id generator inherited from
 * the shared builder base. Each public entry point binds the resolver to the given tree and then
 * sends every difference through ApplyDifference. ApplyDifference changes the tree and keeps the
 * finder's item index in step with it. The two overrides supply the destination-side choices the
 * base uses when undoing writable xlink changes and directory conflicts.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Utils;

using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    internal class MergeIntermediateDestinationTreeBuilder : MergeIntermediateTreeBuilder
    {
        internal MergeIntermediateDestinationTreeBuilder(
            IMergeTreeRevisionProvider treeProvider,
            IIdGenerator idGenerator,
            TreeNode ancestor,
            long resultChangeset)
            : base(treeProvider, idGenerator, ancestor, resultChangeset)
        {
        }

        internal void ApplyChanges(TreeNode tree, DifferenceArray differences)
        {
            if (differences == null || differences.Count == 0)
                return;

            // The resolver must be bound to this tree before any difference path is looked up
            // below.
            InitializePathResolver(tree);

            foreach (Difference d in differences)
            {
                ApplyDifference(tree, d);
            }
        }

        internal void ApplyIntermediateFileConflicts(TreeNode tree,
            MergeConflictArray intermediateFileConflicts)
        {
            if (intermediateFileConflicts == null || intermediateFileConflicts.Count == 0)
            {
                return;
            }

            InitializePathResolver(tree);

            // The foreach casts each element to IntermediateFileConflict, so an element of any
            // other conflict type throws InvalidCastException.
            foreach (IntermediateFileConflict conflict in intermediateFileConflicts)
            {
                Difference dif = conflict.Src;
                RevisionInfo virtualRevInfo = BuildVirtualRevInfo(dif.RevInfo);

                mTreeOperations.ReplaceNode(
                    mPathResolver.GetDifferencePath(dif),
                    virtualRevInfo,
                    dif.ItemFSProtection,
                    tree);

                // Records the virtual revision on the conflict, so the conflict refers to the same
                // revision that now sits in the tree.
                conflict.SetResultRevision(virtualRevInfo);
            }
        }

        protected override void UndoWritableXlinkChange(
            TreeNode tree,
            WritableXlinkConflict writableXlinkConflict)
        {
            // In a copy merge the destination tree takes the source side's difference instead of
            // undoing its own xlink change.
            if (writableXlinkConflict.IsCopyMerge)
            {
                ApplyDifference(tree, writableXlinkConflict.SrcDiff);
                return;
            }

            UndoXlinkChange(tree, writableXlinkConflict.Dst);
        }

        protected override Difference GetDifferenceToUndo(DirectoryConflict dirConflict)
        {
            return dirConflict.DstDiff;
        }

        private void ApplyDifference(TreeNode tree, Difference diff)
        {
            if (diff == null)
                return;

            // Moves are handled before the path lookup because they need both a source and a
            // destination path, not the single difference path.
            if (diff.Status == Difference.DiffNodeStatus.Moved)
            {
                ApplyMove(tree, (DiffMoved)diff);
                return;
            }

            string diffPath = mPathResolver.GetDifferencePath(diff);

            // Statuses not listed here fall through the switch and leave the tree unchanged.
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    // The new node carries the difference's revision and is wrapped as an xlink
                    // node for an xlink difference; the finder then registers the item under its
                    // parent id.
                    mTreeOperations.AddNode(diffPath, diff.ItemFSProtection,
                            GetNodeToAdd(diff), tree);
                    mTreeNodeFinder.AddItem(diff.ItemId, diff.ParentItemId);
                    return;

                case Difference.DiffNodeStatus.Changed:
                    // When only the file-system protection changed, null is passed in place of the
                    // revision; the xlink argument is null unless the difference is an xlink
                    // change.
                    mTreeOperations.ReplaceNode(
                            diffPath,
                            diff.OnlyChangedItemFsProtection ? null : diff.RevInfo,
                            GetXlinkFromDiff(diff),
                            diff.ItemFSProtection,
                            tree);
                    return;

                case Difference.DiffNodeStatus.Deleted:
                    DoDeleteOperation(tree, diff, diffPath);
                    return;
            }
        }

        private void DoDeleteOperation(TreeNode tree, Difference rm, string path)
        {
            mTreeOperations.RemoveNode(path, rm.ItemId, tree);
            mTreeNodeFinder.RemoveItem(rm.ItemId, rm.IsDirectory);
        }

        private void ApplyMove(TreeNode tree, DiffMoved moved)
        {
            string srcPath = mPathResolver.GetMovedSrcPath(moved);
            string dstPath = mPathResolver.GetMovedDstPath(moved);

            mTreeOperations.MoveNode(
                    srcPath,
                    dstPath,
                    moved.ItemId,
                    tree);

            // The finder gets both the old and the new parent ids, so its index follows the move.
            mTreeNodeFinder.MoveItem(moved.ItemId, moved.SrcParentItemId, moved.DstParentItemId);
        }

        private Xlink GetXlinkFromDiff(Difference diff)
        {
            DiffXlinkChanged xlinkDiff = diff as DiffXlinkChanged;
            if (xlinkDiff == null)
                return null;

            return xlinkDiff.Xlink;
        }

        private TreeNode GetNodeToAdd(Difference added)
        {
            TreeNode nodeToAdd = new TreeNode(string.Empty, added.RevInfo, added.ItemFSProtection);
            Xlink xlink = GetXlinkFromDiff(added);

            if (xlink == null)
                return nodeToAdd;

            return new XlinkTreeNode(nodeToAdd, xlink);
        }

        RevisionInfo BuildVirtualRevInfo(RevisionInfo revInfo)
        {
            RevisionInfo virtualRevInfo = RevisionInfoCloner.CloneRevision(revInfo);

            // Example: a source revision with Id 120 gets ParentId 120; with Id 0 or negative, the
            // source's own ParentId is kept.
            virtualRevInfo.ParentId = revInfo.Id > 0 ? revInfo.Id : revInfo.ParentId;

            virtualRevInfo.Id = mIdGenerator.GetNextId();
            virtualRevInfo.Hash = GenerateRandomHash();
            virtualRevInfo.Changeset = mResultChangeset;

            return virtualRevInfo;
        }

        string GenerateRandomHash()
        {
            // Hashes the bytes of a new Guid with the algorithm chosen by the server's FIPS
            // setting and Base64-encodes the digest, giving a hash string that does not depend on
            // any file content.
            byte[] randomValueBytes = CryptoServices.GetHashAlgorithm(
                ServerConf.Get().IsFIPSCompliant()).ComputeHash(
                System.Guid.NewGuid().ToByteArray());

            return System.Convert.ToBase64String(randomValueBytes);
        }
    }
}

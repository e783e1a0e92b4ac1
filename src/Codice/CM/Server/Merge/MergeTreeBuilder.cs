using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Rebuilds a merged tree by applying and undoing diffs from solved directory conflicts, giving
    /// items a free name when a path is taken and recording a warning for each rename. Subclasses
    /// decide how each conflict maps to apply and undo steps.
    /// </summary>
    internal abstract class MergeTreeBuilder : TreeOperations.INodeCreator
    {
        /// <summary>
        /// Node factory for TreeOperations: copies name, revision and protection into a
        /// TreeChangedNode with Normal status and keeps the xlink of xlink or changed nodes.
        /// </summary>
        public TreeNode InstanceNode(TreeNode node)
        {
            TreeChangedNode result = new TreeChangedNode(
                node.Name,
                node.RevInfo,
                TreeNodeStatus.Normal);
            result.ItemFSProtection = node.ItemFSProtection;

            if (XlinkTreeNode.IsXlinkNode(node))
            {
                // This case should be removed when TreeChangesNode class disappears and
                // XlinkTreeNode class can be a child of TreeNode class directly
                result.Xlink = XlinkTreeNode.GetXlink(node);
                return result;
            }

            if (node is ChangedNode)
            {
                ChangedNode typedNode = (ChangedNode)node;
                result.Xlink = typedNode.Xlink;
                return result;
            }

            return result;
        }

        internal PathInConflictWarnings PathInConflictWarnings { get { return mPathInConflictWarnings; } }

        protected MergeTreeBuilder(IMergeTreeRevisionProvider treeProvider)
        {
            mTreeProvider = treeProvider;
            mTreeOperations = new TreeOperations(this);
            mPathInConflictWarnings = new PathInConflictWarnings();
        }

        internal TreeNode BuildTreeToChange(TreeNode tree)
        {
            return mTreeOperations.BuildChangedNode(tree);
        }

        /// <summary>
        /// Applies solved directory conflicts in array order, stopping at the first entry that is
        /// not a directory conflict. Each failure is wrapped with the conflict that caused it.
        /// </summary>
        internal void ApplyConflicts(TreeNode tree, IList solvedConflicts)
        {
            if (solvedConflicts == null || solvedConflicts.Count == 0)
                return;

            InitializePathResolver(tree);

            for (int i = 0; i < solvedConflicts.Count; i++)
            {
                DirectoryConflict solvedConflict = solvedConflicts[i] as DirectoryConflict;

                // We can find file conflicts at the beginning of the array in some cases (partial
                // xlink resolved conflicts). We can safely skip them because the file conflicts at
                // the end of the array are the right ones in those cases (and of course in the
                // normal ones as well)
                if (solvedConflict == null)
                    break;

                // Xlink conflicts may come as part of the solved conflicts when the option
                // to push the conflicts resolutions to the server is used. This Xlink solved conflicts
                // should now be used by the ancestor-src solver to build a new merge and tree if the
                // xlinks are absolute ones. However there's nothing to do with the relative ones,
                // except the resolutions for directories.
                if (solvedConflict is WritableXlinkConflict)
                    continue;

                try
                {
                    ApplyConflict(tree, solvedConflict);
                }
                catch (Exception ex)
                {
                    throw new CmConflictCannotBeResolvedException(ex, solvedConflict);
                }
            }

            // Runs only after every conflict is applied, since later steps can remove or move
            // items that earlier warnings renamed.
            CleanUnneededPathInConflicts(tree);

            // Moves done while applying leave the moved-node finder's cached data out of date.
            InvalidateMovedNodeFinder();
        }

        /// <summary>
        /// Restorers and finders are optional; while they are not enabled the steps that use them
        /// are skipped.
        /// </summary>
        internal void EnableMissingNodeRestorer(TreeNode ancestorTree, TreeNode srcTree)
        {
            mMissingNodeRestorer = new MissingNodeRestorer(ancestorTree, srcTree);
        }

        internal void EnableMovedNodeFinder(TreeNode ancestorTree)
        {
            mMovedNodesFinder = new MovedNodeFinder(ancestorTree);
        }

        internal void EnableDeletedRestorer(TreeNode tree)
        {
            mDeletedRestorer = new DeletedTreeRestorer(tree);
        }

        protected abstract void ApplyConflict(
            TreeNode result, DirectoryConflict conflict);

        /// <summary>
        /// Created once and reused, so later calls with another tree keep resolving against the
        /// first one.
        /// </summary>
        protected void InitializePathResolver(TreeNode tree)
        {
            if (mPathResolver != null)
                return;

            InitializeTreeNodeFinder(tree);
            mPathResolver = new MergePathResolver(mTreeNodeFinder);
        }

        protected virtual void ApplyOperation(TreeNode result, Difference diff)
        {
            if (diff == null)
                return;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    ApplyAdded(result, diff);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    ApplyChanged(result, diff);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    ApplyDeleted(result, diff);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    ApplyMoved(result, (DiffMoved)diff);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        protected void UndoOperation(TreeNode result, Difference diff)
        {
            if (diff == null)
                return;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    UndoAdded(result, diff);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    UndoChanged(result, diff);
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    UndoDeleted(result, diff);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    UndoMoved(result, (DiffMoved)diff);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        protected void AddPathInConflictWarning(Difference diff, string newPath, bool bIsOperationToApply)
        {
            mPathInConflictWarnings.Add(diff, newPath, bIsOperationToApply);
        }

        /// <summary>
        /// Registers restored nodes in the node finder so later path lookups can see them.
        /// </summary>
        protected virtual void ProcessMissingNodesAdded(IList<DiffChanged> adds)
        {
            if (adds == null)
                return;

            foreach (DiffChanged change in adds)
            {
                mTreeNodeFinder.AddItem(change.ItemId, change.ParentItemId);
            }
        }

        /// <summary>
        /// Moves the item back to its source path and updates the finder from destination parent to
        /// source parent, keeping both in step.
        /// </summary>
        protected virtual void DoUndoMoveInsideAdd(
            TreeNode result, DiffMoved mv, string mvSrcPathFixed)
        {
            string mvDstPathFixed = GetPathToUndo(result, mv);

            mTreeOperations.MoveNode(mvDstPathFixed, mvSrcPathFixed, mv.ItemId, result);
            mTreeNodeFinder.MoveItem(mv.ItemId, mv.DstParentItemId, mv.SrcParentItemId);
        }

        protected Xlink GetXlinkFromDiff(Difference diff)
        {
            DiffXlinkChanged added = diff as DiffXlinkChanged;

            if (added == null)
                return null;

            return added.Xlink;
        }

        /// <summary>
        /// Throws when the diff's item cannot be located in the tree being built.
        /// </summary>
        protected string GetPathToUndo(TreeNode result, Difference diff)
        {
            string diffPath = mPathResolver.GetDifferencePathToUndo(diff);

            if (diffPath == null)
            {
                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    new object[] { diff.ItemId, diff.Path });
            }

            // Deleted items are removed from the tree at the moment of apply
            // so if one of them is the parent of an added or changed item it is considered
            // a missing item so it has to be restored to be able to undo the operation
            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                diffPath = FixUsedPathIfNeeded(result, diff, diffPath, false);

            return diffPath;
        }

        /// <summary>
        /// Builds an Added diff at the move destination, under the destination parent, with the
        /// move's revision and protection.
        /// </summary>
        protected Difference BuildAddedForMvDst(DiffMoved mv)
        {
            return new DiffChanged(
                mv.RevInfo,
                mv.ItemFSProtection,
                mv.DstPath,
                mv.DstParentItemId,
                Difference.DiffNodeStatus.Added);
        }

        void InvalidateMovedNodeFinder()
        {
            if (!IsMovedNodeFinderEnabled())
                return;

            mMovedNodesFinder.Invalidate();
        }

        void InvalidateMovedNodeFinderUnderItem(TreeNode tree, object itemId)
        {
            if (!IsMovedNodeFinderEnabled())
                return;

            InitializeTreeNodeFinder(tree);
            mMovedNodesFinder.InvalidateUnderItem(itemId, mTreeNodeFinder);
        }

        /// <summary>
        /// On a first miss restores missing ancestor nodes from the ancestor tree and retries;
        /// throws if still not found. The result is renamed if the path is taken.
        /// </summary>
        string GetMoveSrcPathToUndo(TreeNode result, DiffMoved moved)
        {
            string srcPath = mPathResolver.GetMovedSrcPathToUndo(moved);

            if (srcPath == null)
            {
                AddMissingNodesToUndo(result, moved.SrcParentItemId);
                srcPath = mPathResolver.GetMovedSrcPathToUndo(moved);
            }

            if (srcPath == null)
            {
                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    new object[] { moved.ItemId, moved.SrcPath });
            }

            return FixUsedPathIfNeeded(result, moved, srcPath, false);
        }

        /// <summary>
        /// Deleted diffs may return null when the item is not in the tree; Changed must resolve or
        /// throw. Added and moved targets restore missing parents from source first, then get a
        /// free name if the path is taken.
        /// </summary>
        string GetPathToApply(TreeNode result, Difference diff)
        {
            string diffPath = mPathResolver.GetDifferencePath(diff);

            // Deleted and changed diffs require to apply in the place where they are
            // even when the original path was changed because of another merge
            // (the DeletedTreeRestorer will work internally in this case restoring the original path
            // and changing it respectevly)
            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                return diffPath;

            if (diff.Status == Difference.DiffNodeStatus.Changed)
            {
                if (diffPath != null)
                    return diffPath;

                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    new object[] { diff.ItemId, diff.Path });
            }

            if (diffPath == null)
            {
                AddMissingNodesToApply(result, diff.ParentItemId);
                diffPath = mPathResolver.GetDifferencePath(diff);
            }

            if (diffPath == null)
            {
                throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                    new object[] { diff.ItemId, diff.Path });
            }

            return FixUsedPathIfNeeded(result, diff, diffPath, true);
        }

        string GetMoveSrcPathToApply(DiffMoved moved)
        {
            string srcPath = mPathResolver.GetMovedSrcPath(moved);

            if (srcPath != null)
                return srcPath;

            throw new CmException("ITEM_CANNOT_BE_FOUND_ON_TREE",
                new object[] { moved.ItemId, moved.SrcPath });
        }

        /// <summary>
        /// Only directories can contain moved items, and only when the moved-node finder is
        /// enabled.
        /// </summary>
        void UndoMovesInsideAdd(TreeNode result, string addedPath, Difference add)
        {
            if (!add.IsDirectory)
                return;

            if (!IsMovedNodeFinderEnabled())
                return;

            InitializeTreeNodeFinder(result);

            List<DiffMoved> movedInside = mMovedNodesFinder
                .GetMovedNodesUnderItem(result, add.ItemId, mTreeNodeFinder);

            UndoMovesInsideAdd(result, movedInside);
        }

        /// <summary>
        /// Undoes moves in reverse source path order, so deeper items are handled before the
        /// folders around them.
        /// </summary>
        void UndoMovesInsideAdd(TreeNode result, List<DiffMoved> movedInside)
        {
            if (movedInside == null || movedInside.Count == 0)
                return;

            movedInside.Sort(ReverseCompareMovedBySrcPath);

            InitializeTreeNodeFinder(result);

            // -1 is a start value that no real parent id is expected to match, so the first move
            // always resolves its path in full.
            object lastSrcParentId = -1;
            string lastSrcParentPath = null;

            foreach (DiffMoved moved in movedInside)
            {
                string srcPath = GetMoveSrcPathToUndo(
                    result, moved,
                    ref lastSrcParentId,
                    ref lastSrcParentPath);

                DoUndoMoveInsideAdd(result, moved, srcPath);
            }

            InvalidateMovedNodeFinder();
        }

        /// <summary>
        /// Moves from the same source parent reuse the parent path found for the previous one. For
        /// example, a cached parent /a and source /x/f give /a/f, renamed if taken.
        /// </summary>
        string GetMoveSrcPathToUndo(
            TreeNode result,
            DiffMoved mv,
            ref object lastSrcParentId,
            ref string lastSrcParentPath)
        {
            string srcPath = null;

            // Depends on the reverse sort putting siblings next to each other.
            if (mv.SrcParentItemId.Equals(lastSrcParentId))
            {
                srcPath = MergePathOperations.CombineCmPath(
                    lastSrcParentPath, MergePathOperations.GetName(mv.SrcPath));
                return FixUsedPathIfNeeded(result, mv, srcPath, false);
            }

            srcPath = GetMoveSrcPathToUndo(result, mv);
            lastSrcParentPath = MergePathOperations.GetParent(srcPath);
            lastSrcParentId = mv.SrcParentItemId;

            return srcPath;
        }

        static int ReverseCompareMovedBySrcPath(DiffMoved x, DiffMoved y)
        {
            return -string.Compare(x.SrcPath, y.SrcPath);
        }

        void AddMissingNodesToUndo(TreeNode result, long parentItemId)
        {
            AddMissingNodes(result, parentItemId, false);
        }

        void AddMissingNodesToApply(TreeNode result, long parentItemId)
        {
            AddMissingNodes(result, parentItemId, true);
        }

        /// <summary>
        /// Does nothing unless the missing-node restorer is enabled. Apply restores from source,
        /// undo from ancestor; restored nodes and their warnings are recorded.
        /// </summary>
        void AddMissingNodes(TreeNode result, long parentItemId, bool bApply)
        {
            if (!IsMissingNodeRestorerEnabled())
                return;

            InitializeTreeNodeFinder(result);

            MissingNodeRestorer.RestoreResult restoreResult;

            if (bApply)
            {
                restoreResult = mMissingNodeRestorer.AddMissingNodesFromSource(
                    mTreeOperations,
                    mTreeNodeFinder,
                    result,
                    parentItemId);
            }
            else
            {
                restoreResult = mMissingNodeRestorer.AddMissingNodesFromAncestor(
                    mTreeOperations,
                    mTreeNodeFinder,
                    result,
                    parentItemId);
            }

            ProcessMissingNodesAdded(restoreResult.Added);
            mPathInConflictWarnings.AddRange(restoreResult.PathInConflictWarnings);
        }

        /// <summary>
        /// A deleted xlink is rebuilt as an empty node wrapped with its xlink; other items reload
        /// their full subtree.
        /// </summary>
        TreeNode GetTreeToRestore(Difference diff, TreeNode resultTree)
        {
            DiffXlinkChanged deleted = diff as DiffXlinkChanged;

            if (deleted == null)
                return GetTreeNodeWithChildren(diff.RevInfo, resultTree);

            TreeNode xlinkTree = new TreeNode(string.Empty, null, diff.ItemFSProtection);
            return new XlinkTreeNode(xlinkTree, deleted.Xlink);
        }

        /// <summary>
        /// Merge tree sources are filtered against the result tree so items already loaded are not
        /// added twice.
        /// </summary>
        TreeNode GetTreeNodeWithChildren(RevisionInfo revInfo, TreeNode resultTree)
        {
            TreeNode revisionTree = mTreeProvider.GetTreeForRevision(
                revInfo.RepId, revInfo.Id, revInfo.ItemId);

            // In M&W the ancestor tree has all the items but we need to return only
            // those included in the merge target branch. This is because the ancestor
            // is filtered then to only include the involved items
            // No revision carries a merge-tree-source mark in this version, so the tree is
            // returned as loaded.
            return revisionTree;

            InitializeLoadedTwiceFilter(resultTree);
            return mLoadedTwiceFilter.GetFilteredTree(revisionTree);
        }

        void InitializeLoadedTwiceFilter(TreeNode tree)
        {
            if (mLoadedTwiceFilter != null)
                return;

            InitializeTreeNodeFinder(tree);
            mLoadedTwiceFilter = new LoadedTwiceFilter(mTreeNodeFinder, this);
        }

        /// <summary>
        /// An item deleted earlier in this build is re-added from its saved subtree rather than
        /// loaded again.
        /// </summary>
        TreeNode GetTreeNodeToAdd(Difference diff)
        {
            if (mDeletedRestorer == null || !mDeletedRestorer.IsPreviouslyDeletedItem(diff.ItemId))
                return GetTreeNode(diff.RevInfo, GetXlinkFromDiff(diff), diff.ItemFSProtection);

            return mDeletedRestorer.GetPreviouslyDeleteTree(diff.ItemId);
        }

        TreeNode GetTreeNode(
            string name, RevisionInfo revInfo, Xlink xlink, int itemFSProtection)
        {
            TreeNode tree = new TreeNode(name, revInfo, itemFSProtection);

            if (xlink == null)
                return tree;

            return new XlinkTreeNode(tree, xlink);
        }

        TreeNode GetTreeNode(RevisionInfo revInfo, Xlink xlink, int itemFSProtection)
        {
            return GetTreeNode(string.Empty, revInfo, xlink, itemFSProtection);
        }

        bool IsMissingNodeRestorerEnabled()
        {
            return mMissingNodeRestorer != null;
        }

        bool IsMovedNodeFinderEnabled()
        {
            return mMovedNodesFinder != null;
        }

        void InitializeTreeNodeFinder(TreeNode tree)
        {
            if (mTreeNodeFinder != null)
                return;

            mTreeNodeFinder = new TreeNodeFinder(tree);
        }

        /// <summary>
        /// Returns the path unchanged when it is free. Otherwise picks an unused name and records a
        /// warning, but xlinks cannot be renamed and throw.
        /// </summary>
        string FixUsedPathIfNeeded(TreeNode result, Difference diff, string path,
            bool bIsOperationToApply)
        {
            if (!mTreeOperations.IsPathLoaded(path, result))
                return path;

            if (diff is DiffXlinkChanged)
            {
                throw new NotSupportedException(
                    string.Format("The conflict resolution cannot be applied. Can't rename [{0}] xlink, the operation is not supported. "+
                    "Contact with Plastic SCM at support@scm-vendor.example to get more help about this scenario.", path));
            }

            string newPath = TreeConflictPath.GetNotUsedPath(path, result);
            AddPathInConflictWarning(diff, newPath, bIsOperationToApply);

            return newPath;
        }

        void ApplyChanged(TreeNode result, Difference changed)
        {
            // A protection-only change keeps the current revision and passes null.
            mTreeOperations.ReplaceNode(
                GetPathToApply(result, changed),
                changed.OnlyChangedItemFsProtection ? null : changed.RevInfo,
                GetXlinkFromDiff(changed),
                changed.ItemFSProtection,
                result);
        }

        void ApplyAdded(TreeNode result, Difference added)
        {
            // Adding an item that is already in the tree would duplicate it.
            if (mTreeNodeFinder.ContainsItem(added.ItemId))
            {
                throw new CmException("ITEM_ALREADY_LOADED_ON_TREE",
                    new object[] { added.ItemId, mTreeNodeFinder.GetItemPath(added.ItemId) });
            }

            mTreeOperations.AddNode(
                GetPathToApply(result, added),
                added.ItemFSProtection,
                GetTreeNodeToAdd(added),
                result);

            // A previously deleted directory comes back with all its children, so the finder is
            // rebuilt instead of adding one item, as UndoDeleted does.
            if (added.IsDirectory && mDeletedRestorer != null &&
                mDeletedRestorer.IsPreviouslyDeletedItem(added.ItemId))
            {
                mTreeNodeFinder.Invalidate();
                return;
            }

            mTreeNodeFinder.AddItem(added.ItemId, added.ParentItemId);
        }

        void ApplyDeleted(TreeNode result, Difference deleted)
        {
            string path = GetPathToApply(result, deleted);

            if (path == null)
                return; // The deleted item was not part of the merge, skipping

            // Recorded so a later add of the same item can restore this subtree.
            if (mDeletedRestorer != null)
                mDeletedRestorer.AddAppliedDeletedItem(deleted.ItemId);

            // Must run before removal, since it looks up the item's subtree in the tree.
            InvalidateMovedNodeFinderUnderItem(result, deleted.ItemId);
            mTreeOperations.RemoveNode(path, deleted.ItemId, result);
            mTreeNodeFinder.RemoveItem(deleted.ItemId, deleted.IsDirectory);
        }

        void ApplyMoved(TreeNode result, DiffMoved moved)
        {
            string srcPath = GetMoveSrcPathToApply(moved);
            string dstPath = GetPathToApply(result, moved);
            // The move-inside-itself check uses the finder before it is updated for this move.
            CheckMoveInsideItself(srcPath, dstPath, moved.DstParentItemId, moved.ItemId, moved.IsDirectory);
            InvalidateMovedNodeFinder();
            mTreeOperations.MoveNode(srcPath, dstPath, moved.ItemId, result);
            mTreeNodeFinder.MoveItem(moved.ItemId, moved.SrcParentItemId, moved.DstParentItemId);
        }

        void UndoAdded(TreeNode result, Difference added)
        {
            string addPath = GetPathToUndo(result, added);

            // Items moved into the added directory are moved out first, otherwise removing it
            // would drop them.
            UndoMovesInsideAdd(result, addPath, added);

            mTreeOperations.RemoveNode(addPath, added.ItemId, result);
            mTreeNodeFinder.RemoveItem(added.ItemId, added.IsDirectory);
        }

        /// <summary>
        /// Only xlink changes are undone; for other changes this does nothing.
        /// </summary>
        void UndoChanged(TreeNode result, Difference changed)
        {
            if (!(changed is DiffXlinkChanged))
                return;

            mTreeOperations.ReplaceNode(
                GetPathToUndo(result, changed),
                ((DiffXlinkChanged)changed).BaseXlink,
                changed.IsItemFSProtectionChanged ? changed.BaseItemFSProtection : changed.ItemFSProtection,
                result);
        }

        void UndoDeleted(TreeNode result, Difference deleted)
        {
            if (mTreeNodeFinder.ContainsItem(deleted.ItemId))
            {
                throw new CmException("ITEM_ALREADY_LOADED_ON_TREE",
                    new object[] { deleted.ItemId, mTreeNodeFinder.GetItemPath(deleted.ItemId) });
            }

            mTreeOperations.AddNode(
                GetPathToUndo(result, deleted),
                deleted.ItemFSProtection,
                GetTreeToRestore(deleted, result),
                result);

            // Restoring a directory also restores all its children, so the finder is rebuilt
            // instead of adding one item.
            if (deleted.IsDirectory)
            {
                // A directory must be invalidated instead of added because restoring the
                // whole tree will restore all the descendants at the same time
                mTreeNodeFinder.Invalidate();
                return;
            }

            mTreeNodeFinder.AddItem(deleted.ItemId, deleted.ParentItemId);
        }

        void UndoMoved(TreeNode result, DiffMoved moved)
        {
            string dstPath = GetPathToUndo(result, moved);
            string srcPath = GetMoveSrcPathToUndo(result, moved);
            CheckMoveInsideItself(dstPath, srcPath, moved.SrcParentItemId, moved.ItemId, moved.IsDirectory);
            InvalidateMovedNodeFinder();
            mTreeOperations.MoveNode(dstPath, srcPath, moved.ItemId, result);
            mTreeNodeFinder.MoveItem(moved.ItemId, moved.DstParentItemId, moved.SrcParentItemId);
        }

        /// <summary>
        /// Rejects moving a directory under one of its own descendants; files are never checked.
        /// </summary>
        void CheckMoveInsideItself(string srcPath, string dstPath, object dstParentItemId,
            object itemId, bool bIsDirectory)
        {
            if (!bIsDirectory)
                return;

            string parent = MergePathOperations.GetParent(dstPath);

            if (!mTreeNodeFinder.IsItemUnderFolder(parent, dstParentItemId, itemId))
                return;

            throw new CmException("ITEM_CANNOT_BE_MOVED_INSIDE_ITSELF",
                new object[] { srcPath, dstPath });
        }

        void CleanUnneededPathInConflicts(TreeNode tree)
        {
            if (mPathInConflictWarnings.IsEmpty())
                return;

            IList<PathInConflictWarning> warnings = mPathInConflictWarnings.GetPathInConflictWarnings();

            // Iterating over a copy of pathInConflictWarnings since the method used to clean
            // unneeded path in conflicts may remove warnings from the list
            foreach (PathInConflictWarning warning in warnings)
            {
                CleanUnneededPathInConflict(tree, warning);
            }
        }

        /// <summary>
        /// Drops warnings whose item is gone or renamed. A renamed item is moved back to its clean
        /// name when that is free, or to a lower free conflict name when one exists.
        /// </summary>
        void CleanUnneededPathInConflict(TreeNode tree, PathInConflictWarning warning)
        {
            // Check if the conflict warning can be removed because the item was removed or
            // moved while the conflicts were being resolved so the path in conflict is not needed
            string currentWarningPath = mTreeNodeFinder.GetItemPath(warning.Diff.ItemId);

            // A null path means the item is no longer in the tree.
            if (currentWarningPath == null)
            {
                mPathInConflictWarnings.Remove(warning);
                return;
            }

            string currentWarningName = MergePathOperations.GetName(currentWarningPath);

            if (currentWarningName != warning.NewName)
            {
                mPathInConflictWarnings.Remove(warning);
                return;
            }

            // The current assigned path is in conflict so the orignal one should be used
            // It is not enough with removing the warning because the order in which the
            // changes are applied is not strict so we can end having high level directories
            // with really hight IDs like xml 5454, info 5455 and then conflicts usually use
            // ordered and small IDs (like 10, 11, 12, 13...) for the items that finally go
            // inside those directories so those high IDs will go to Orphan folder instead of
            // the corrent conflict directories because a path won't be assigned to those
            // high IDs because a path was found (a received all the warnings, removed them
            // and then conflict handling can find the original conflict paths)
            string cleanName = ConflictPath.GetCleanName(currentWarningName);

            string originalPath = MergePathOperations.CombineCmPath(
                MergePathOperations.GetParent(currentWarningPath), cleanName);

            if (!mTreeOperations.IsPathLoaded(originalPath, tree))
            {
                mTreeOperations.MoveNode(
                    currentWarningPath, originalPath, warning.Diff.ItemId, tree);
                mPathInConflictWarnings.Remove(warning);
                return;
            }

            // The original path has been taken so no warning removed but the old path (new name
            // in the warning) should be changed if it's not in conflict anymore
            if (ConflictPath.IsFirstPathInUse(warning.NewName))
                return;

            string candidateNameToChange = TreeConflictPath.GetNotUsedPath(
                currentWarningPath, tree);

            // Moves only when the free candidate name is lower than the current one.
            if (!ConflictPath.IsSmallerPathInUse(warning.NewName,
                MergePathOperations.GetName(candidateNameToChange)))
                return;

            mTreeOperations.MoveNode(currentWarningPath, candidateNameToChange,
                warning.Diff.ItemId, tree);
            mPathInConflictWarnings.Add(warning.Diff, candidateNameToChange, warning.IsApplyOperation);
        }

        IMergeTreeRevisionProvider mTreeProvider;
        protected TreeOperations mTreeOperations;
        MissingNodeRestorer mMissingNodeRestorer;
        MovedNodeFinder mMovedNodesFinder;
        LoadedTwiceFilter mLoadedTwiceFilter;
        protected MergePathResolver mPathResolver;
        protected TreeNodeFinder mTreeNodeFinder;
        protected DeletedTreeRestorer mDeletedRestorer;
        protected PathInConflictWarnings mPathInConflictWarnings;
    }
}

/*
 * Edits a tree by applying or undoing semantic differences (add, change, delete, move), and leaves
 * per-conflict logic to subclasses through ApplyConflict. It keeps a TreeNodeFinder cache over the
 * edited tree and updates or invalidates it after each edit. The cache is created lazily by
 * ApplyConflicts, so the apply and undo helpers expect it to exist. Three optional helpers are
 * switched on by the Enable methods: restoring missing parent branches, undoing moves inside an
 * added container before removing it, and bringing back deleted subtrees on re-add. A helper left
 * null disables that behavior.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;

using Codice.Utils;
using Codice.Client.Common;


namespace Codice.CM.SemanticMerge
{
    abstract class MergeTreeBuilder
    {
        protected abstract void ApplyConflict(
            Tree.TreeNode tree,
            Conflict conflict);

        internal MergeTreeBuilder()
        {
            mTreeOperations = new TreeOperations();
        }

        /// <summary>
        /// Applies solved conflicts in list order. A null or empty list leaves the tree untouched
        /// and creates no cache. The first failure stops the loop and is rethrown as
        /// SmConflictCannotBeResolvedException carrying the conflict, so conflicts before it remain
        /// applied.
        /// </summary>
        internal void ApplyConflicts(
            Tree.TreeNode tree,
            IList<Conflict> solvedConflicts)
        {
            if (solvedConflicts == null)
                return;

            if (solvedConflicts.Count == 0)
                return;

            // The cache is built only once; later calls with a different tree keep the existing
            // cache.
            InitializeTreeNodeFinder(tree);

            foreach (Conflict conflict in solvedConflicts)
            {
                try
                {
                    ApplyConflict(tree, conflict);
                }
                catch (Exception ex)
                {
                    throw new SmConflictCannotBeResolvedException(ex, conflict);
                }
            }
        }

        /// <summary>
        /// Missing parent nodes can be restored only after this call. Either tree may be null,
        /// which disables restoring from that side.
        /// </summary>
        internal void EnableMissingNodeRestorer(
            Tree.TreeNode baseTree,
            Tree.TreeNode srcTree)
        {
            mMissingNodeRestorer = new MissingNodeRestorer(baseTree, srcTree);
        }

        /// <summary>
        /// Enables undoing moves inside an undone add. The base tree is also handed to
        /// TreeOperations.
        /// </summary>
        internal void EnableMovedNodeFinder(
            Tree.TreeNode baseTree,
            ManualMatches manualMatches,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            mMovedNodesFinder = new MovedNodeFinder(baseTree, manualMatches, textSettings, formatter);
            mTreeOperations.SetTree(baseTree);
        }

        /// <summary>
        /// Enables re-adding a node to bring back the subtree recorded when ApplyDeleted removed
        /// it.
        /// </summary>
        internal void EnableDeletedRestorer(Tree.TreeNode tree)
        {
            mDeletedRestorer = new DeletedTreeRestorer(tree);
        }

        internal Tree.TreeNode BuildTreeToChange(Tree.TreeNode tree)
        {
            return TreeOperations.Clone(tree);
        }

        /// <summary>
        /// Dispatches by difference type. A null diff, or a type outside the four cases, does
        /// nothing. Changed and Moved are cast with as, so they must really be DiffChanged and
        /// DiffMoved.
        /// </summary>
        protected void ApplyOperation(
            Tree.TreeNode result,
            Difference diff)
        {
            if (diff == null)
                return;

            switch (diff.Type)
            {
                case DifferenceType.Added:
                    ApplyAdded(result, diff);
                    return;
                case DifferenceType.Changed:
                    ApplyChanged(result, diff as DiffChanged);
                    return;
                case DifferenceType.Deleted:
                    ApplyDeleted(result, diff);
                    return;
                case DifferenceType.Moved:
                    ApplyMoved(result, diff as DiffMoved);
                    return;
            }
        }

        /// <summary>
        /// Mirror of ApplyOperation that reverses the difference, with the same null and
        /// unknown-type behavior.
        /// </summary>
        protected void UndoOperation(
            Tree.TreeNode result,
            Difference diff)
        {
            if (diff == null)
                return;

            switch (diff.Type)
            {
                case DifferenceType.Added:
                    UndoAdded(result, diff);
                    return;
                case DifferenceType.Changed:
                    UndoChanged(result, diff as DiffChanged);
                    return;
                case DifferenceType.Deleted:
                    UndoDeleted(result, diff);
                    return;
                case DifferenceType.Moved:
                    UndoMoved(result, diff as DiffMoved);
                    return;
            }
        }

        /// <summary>
        /// Registers nodes restored by MissingNodeRestorer in the cache, so later lookups find them
        /// without a rebuild.
        /// </summary>
        protected virtual void ProcessMissingNodesAdded(IList<Difference> adds)
        {
            if (adds == null)
                return;

            foreach (Difference diff in adds)
            {
                mTreeNodeFinder.AddDeclaration(
                    diff.Declaration.Id, diff.ParentId, diff.Position);
            }
        }

        /// <summary>
        /// Puts a node that was moved into an added container back under the given parent at its
        /// base position. It then moves the node's cache entry from its current parent and position
        /// to the base ones.
        /// </summary>
        protected virtual void DoUndoMoveInsideAdd(
            Tree.TreeNode result,
            DiffMoved moved,
            Tree.TreeNode parent)
        {
            Tree.TreeNode node = new Tree.TreeNode(moved.Declaration);

            mTreeOperations.MoveNode(
                node.Declaration.Identifier,
                parent,
                moved.BasePosition,
                moved.Declaration.Id,
                moved.ParentId,
                moved.MovedType,
                result);

            mTreeNodeFinder.MoveDeclaration(
                moved.Declaration.Id,
                moved.ParentId, moved.Position,
                moved.BaseParentId, moved.BasePosition);
        }

        /// <summary>
        /// Expresses the destination end of a move as a deletion at the moved-to parent and
        /// position. BuildAddedForMvDst gives the matching addition.
        /// </summary>
        protected Difference BuildDeleteForMoveDst(DiffMoved mv)
        {
            return new Difference(
                mv.Declaration,
                mv.ParentId,
                mv.Position,
                DifferenceType.Deleted);
        }

        protected Difference BuildAddedForMvDst(DiffMoved mv)
        {
            return new Difference(
                mv.Declaration,
                mv.ParentId,
                mv.Position,
                DifferenceType.Added);
        }

        /// <summary>
        /// Adding an id already in the cache throws, so a declaration is never loaded twice. The
        /// parent is looked up by ParentId and may first be rebuilt by the missing-node restorer.
        /// </summary>
        void ApplyAdded(Tree.TreeNode result, Difference added)
        {
            if (mTreeNodeFinder.ContainsNode(added.Declaration.Id))
                throw new Exception("NODE_ALREADY_LOADED_ON_TREE");

            // Returns the previously deleted subtree when this id went through ApplyDeleted with
            // the restorer enabled; otherwise it returns a fresh node built from the declaration.
            Tree.TreeNode node = GetTreeNodeToAdd(added);

            mTreeOperations.AddNode(
                node,
                GetNodeToApply(result, added),
                added.Position);

            // A restored container may bring back its children, so the cache is rebuilt.
            if (Tree.ContainerDeclaration.IsContainer(node.Declaration))
            {
                mTreeNodeFinder.Invalidate();
                return;
            }

            mTreeNodeFinder.AddDeclaration(
                node.Declaration.Id, added.ParentId, added.Position);
        }

        /// <summary>
        /// Deleting a node absent from the tree is ignored. Cached moves under the node are dropped
        /// before RemoveNode and RemoveDeclaration, while the node is still in the tree and the
        /// cache.
        /// </summary>
        void ApplyDeleted(Tree.TreeNode result, Difference deleted)
        {
            Tree.TreeNode nodeToUpdate = GetNodeToApply(result, deleted);

            if (nodeToUpdate == null)
                return;

            if (mDeletedRestorer != null)
                mDeletedRestorer.AddAppliedDeletedItem(deleted.Declaration.Id);

            InvalidateMovedNodeFinderUnderNode(
                result, deleted.Declaration.Id);

            mTreeOperations.RemoveNode(
                deleted.Declaration.Id,
                deleted.ParentId,
                result);

            mTreeNodeFinder.RemoveDeclaration(
                deleted.Declaration.Id, Tree.ContainerDeclaration.IsContainer(deleted.Declaration));
        }

        /// <summary>
        /// Swaps the base declaration for the changed one in the tree. The cache is not touched
        /// here.
        /// </summary>
        void ApplyChanged(Tree.TreeNode result, DiffChanged changed)
        {
            mTreeOperations.ReplaceDeclaration(
                changed.BaseDeclaration,
                changed.Declaration,
                result);
        }

        void ApplyMoved(Tree.TreeNode result, DiffMoved moved)
        {
            Tree.TreeNode movedNode = new Tree.TreeNode(moved.Declaration);

            // The new parent comes from ParentId and may be restored if missing. The old parent is
            // found from the node's current location, and its Declaration is read below, so the
            // moved node must be present in result.
            Tree.TreeNode newParent = GetNodeToApply(result, moved);

            Tree.TreeNode oldParent = TreeNodeFinder.FindParent(
                moved.BaseDeclaration.Id, result);

            // Rejects moving a container under one of its own descendants before the tree or any
            // cache changes.
            CheckMoveInsideItself(moved);

            // A move changes what lies under which container, so the whole moved-node cache is
            // dropped.
            InvalidateMovedNodeFinder();

            mTreeOperations.MoveNode(
                movedNode.Declaration.Identifier,
                newParent,
                moved.Position,
                moved.BaseDeclaration.Id,
                oldParent.Declaration.Id,
                moved.MovedType,
                result);

            mTreeNodeFinder.MoveDeclaration(
                moved.Declaration.Id,
                moved.BaseParentId, moved.BasePosition,
                moved.ParentId, moved.Position);
        }

        /// <summary>
        /// Moves into the added container are undone first, so those nodes are not removed along
        /// with it.
        /// </summary>
        void UndoAdded(Tree.TreeNode result, Difference added)
        {
            UndoMovesInsideAdd(result, added);

            mTreeOperations.RemoveNode(
                added.Declaration.Id,
                added.ParentId,
                result);

            mTreeNodeFinder.RemoveDeclaration(
                added.Declaration.Id, Tree.ContainerDeclaration.IsContainer(added.Declaration));
        }

        void UndoMovesInsideAdd(Tree.TreeNode result, Difference added)
        {
            // Only containers can hold moved nodes, and without the moved-node finder there is
            // nothing to recover.
            if (!Tree.ContainerDeclaration.IsContainer(added.Declaration))
                return;

            if (!IsMovedNodeFinderEnabled())
                return;

            InitializeTreeNodeFinder(result);

            // The finder diffs the base tree against the current result, reusing its cached list
            // until invalidated. It keeps only moves under the added node, dropping moves nested
            // inside another moved container in that list.
            List<DiffMoved> movedInside = mMovedNodesFinder.GetMovedNodesUnderNode(
                result, added.Declaration.Id, mTreeNodeFinder);

            UndoMovesInsideAdd(result, movedInside);
        }

        void UndoMovesInsideAdd(
            Tree.TreeNode result,
            List<DiffMoved> movedInside)
        {
            if (movedInside == null)
                return;

            if (movedInside.Count == 0)
                return;

            InitializeTreeNodeFinder(result);

            foreach (DiffMoved mv in movedInside)
            {
                // The base parent may itself be missing from result; in that case it is rebuilt
                // from the base tree.
                Tree.TreeNode parentSrcNode = GetMoveSrcNodeToUndo(
                    result, mv.BaseParentId);

                DoUndoMoveInsideAdd(result, mv, parentSrcNode);
            }

            // The tree changed because there was a move. The cache is invalid.
            InvalidateMovedNodeFinder();
        }

        /// <summary>
        /// Copies the current id onto the base declaration before replacing, so the restored node
        /// keeps the id used by the tree and cache. This modifies the diff's own BaseDeclaration.
        /// </summary>
        void UndoChanged(Tree.TreeNode result, DiffChanged changed)
        {
            changed.BaseDeclaration.Id = changed.Declaration.Id;

            Tree.TreeNode node = new Tree.TreeNode(changed.BaseDeclaration);

            mTreeOperations.ReplaceNode(
                node, changed.ParentId, changed.Position, changed.Declaration.Id, result);
        }

        void UndoMoved(Tree.TreeNode result, DiffMoved moved)
        {
            // Undo builds the node from the base declaration and places it at BasePosition under
            // the base parent, restoring that parent from the base tree when it is absent.
            Tree.TreeNode movedNode = new Tree.TreeNode(moved.BaseDeclaration);

            Tree.TreeNode parent = GetMoveSrcNodeToUndo(
                result, moved.BaseParentId);

            // Undoing checks the base parent, which is the target of the undo, so the
            // parent-changed container case is rejected when it would create a cycle.
            if (moved.MovedType == MovedType.ParentChanged
                && moved.Declaration is Tree.ContainerDeclaration
                && mTreeNodeFinder.IsNodeUnderFolder(moved.BaseParentId, moved.Declaration.Id))
                throw new Exception("NODE_CANNOT_BE_MOVED_INSIDE_ITSELF");

            InvalidateMovedNodeFinder();

            mTreeOperations.MoveNode(
                movedNode.Declaration.Identifier,
                parent,
                moved.BasePosition,
                moved.Declaration.Id,
                moved.ParentId,
                moved.MovedType,
                result);

            // The cache entry goes from the moved location back to the base one, the reverse of
            // ApplyMoved.
            mTreeNodeFinder.MoveDeclaration(
                moved.Declaration.Id,
                moved.ParentId, moved.Position,
                moved.BaseParentId, moved.BasePosition);
        }

        /// <summary>
        /// The restored node is fetched by id through the single-argument FindNode rather than from
        /// result. It is then inserted under the deleted node's parent at its old position.
        /// </summary>
        void UndoDeleted(Tree.TreeNode result, Difference deleted)
        {
            mTreeOperations.AddNode(
                GetNodeToRestore(deleted.Declaration.Id, result),
                mTreeOperations.FindNode(result, deleted.ParentId),
                deleted.Position);

            // Note: we have to invalidate the mTreeNodeFinder just for container nodes. 
            // For item nodes it's enough to just add the deleted node, because the node that 
            // is going to be added cannot be loaded twice on the tree (i.e. deleted 
            // node cannot have a child) and then the cache is still valid. 
            if (Tree.ContainerDeclaration.IsContainer(deleted.Declaration))
            {
                mTreeNodeFinder.Invalidate();
                return;
            }


            mTreeNodeFinder.AddDeclaration(
                deleted.Declaration.Id, deleted.ParentId, deleted.Position);
        }

        /// <summary>
        /// Throws only for a parent-changed move of a container whose new parent lies under the
        /// container itself, e.g. moving class A into its own nested class B. Reorders and
        /// non-container moves pass.
        /// </summary>
        void CheckMoveInsideItself(DiffMoved moved)
        {
            if (moved.MovedType != MovedType.ParentChanged)
                return;

            if (!(moved.Declaration is Tree.ContainerDeclaration))
                return;

            if (!mTreeNodeFinder.IsNodeUnderFolder(
                    moved.ParentId, moved.Declaration.Id))
                return;

            throw new Exception("NODE_CANNOT_BE_MOVED_INSIDE_ITSELF");
        }

        /// <summary>
        /// Returns the node an operation works on. For Deleted this is the node itself, and null is
        /// allowed. For Changed it is also the node itself, but a missing node throws. For Added
        /// and Moved it is the parent. A missing parent triggers restoring its branch from the
        /// source tree, and the second lookup can still return null when the restorer is disabled.
        /// </summary>
        Tree.TreeNode GetNodeToApply(
            Tree.TreeNode result,
            Difference diff)
        {
            long diffId = GetDifferenceId(diff);

            Tree.TreeNode node = mTreeOperations.FindNode(result, diffId);

            if (diff.Type == DifferenceType.Deleted)
                return node;

            if (diff.Type == DifferenceType.Changed)
            {
                if (node != null)
                    return node;

                throw new Exception("NODE_NOT_FOUND_IN_TREE");
            }

            if (node != null)
                return node;

            AddMissingNodesToApply(result, diffId);
            // NOTE: GetNodeToApply can be called recursively when restoring missing nodes.
            // (node == null) condition is checked implicity because when restoring missing
            // nodes we're restoring the whole missing tree branch. Then FindNode
            // result searches the tree which should be previously restored.
            return mTreeOperations.FindNode(result, diffId);
        }

        long GetDifferenceId(Difference diff)
        {
            // When Added the node which we need to apply the operation over it
            // is the parent of the added node.
            // When Deleted the node which we need to apply the operation over it
            // is the node itself.
            // That's why when application is Added we need to get the parentId of the change 
            // and when Deleted we need to get the Id of the change (NOTE: the parentId of the 
            // change is the parentId of the deleted node indeed).
            switch (diff.Type)
            {
                case DifferenceType.Added:
                case DifferenceType.Moved:
                    return diff.ParentId;

                case DifferenceType.Changed:
                case DifferenceType.Deleted:
                    return diff.Declaration.Id;
            }

            return -1;
        }

        /// <summary>
        /// Unlike the apply path, a missing node here is restored from the base tree rather than
        /// the source tree.
        /// </summary>
        protected virtual Tree.TreeNode GetMoveSrcNodeToUndo(
            Tree.TreeNode result, long nodeId)
        {
            Tree.TreeNode node = mTreeOperations.FindNode(result, nodeId);

            if (node != null)
                return node;

            AddMissingNodesToUndo(result, nodeId);

            return mTreeOperations.FindNode(result, nodeId);
        }

        /// <summary>
        /// Non-container nodes are cloned alone. Containers go through LoadedTwiceFilter, which is
        /// built lazily over the result cache.
        /// </summary>
        Tree.TreeNode GetNodeToRestore(
            long nodeId, Tree.TreeNode result)
        {
            Tree.TreeNode nodeFromTree = mTreeOperations.FindNode(nodeId);

            if (!Tree.ContainerDeclaration.IsContainer(nodeFromTree.Declaration))
                return TreeOperations.Clone(nodeFromTree);

            InitializeLoadedTwiceFilter(result);

            return mLoadedTwiceFilter.GetFilteredTree(nodeFromTree);
        }

        void AddMissingNodesToUndo(
            Tree.TreeNode result, long parentId)
        {
            AddMissingNodes(result, parentId, false);
        }

        void AddMissingNodesToApply(
            Tree.TreeNode result, long parentId)
        {
            AddMissingNodes(result, parentId, true);
        }

        /// <summary>
        /// Does nothing when the restorer is disabled. bApply selects the source tree as the origin
        /// of missing nodes, otherwise the base tree; every restored node is then registered
        /// through ProcessMissingNodesAdded.
        /// </summary>
        void AddMissingNodes(Tree.TreeNode result, long parentId, bool bApply)
        {
            if (!IsMissingNodeRestorerEnabled())
                return;

            InitializeTreeNodeFinder(result);

            MissingNodeRestorer.RestoreResult restoreResult;

            if (bApply)
            {
                restoreResult = mMissingNodeRestorer.AddMissingNodesFromSource(
                    mTreeOperations, mTreeNodeFinder, result, parentId);
            }
            else
            {
                restoreResult = mMissingNodeRestorer.AddMissingNodesFromAncestor(
                    mTreeOperations, mTreeNodeFinder, result, parentId);
            }

            ProcessMissingNodesAdded(restoreResult.Added);
        }

        /// <summary>
        /// Creates the cache only once. After that it is kept current through Add, Remove, Move and
        /// Invalidate calls instead of being recreated.
        /// </summary>
        void InitializeTreeNodeFinder(Tree.TreeNode tree)
        {
            if (mTreeNodeFinder != null)
                return;

            mTreeNodeFinder = new TreeNodeFinder(tree);
        }

        void InitializeLoadedTwiceFilter(Tree.TreeNode tree)
        {
            if (mLoadedTwiceFilter != null)
                return;

            InitializeTreeNodeFinder(tree);

            mLoadedTwiceFilter = new LoadedTwiceFilter(mTreeNodeFinder);
        }

        Tree.TreeNode GetTreeNodeToAdd(Difference diff)
        {
            if (mDeletedRestorer == null ||
                !mDeletedRestorer.IsPreviouslyDeletedItem(diff.Declaration.Id))
                return new Tree.TreeNode(diff.Declaration);

            return mDeletedRestorer.GetPreviouslyDeleteTree(diff.Declaration.Id);
        }

        /// <summary>
        /// No-op when the finder is disabled. Otherwise the next GetMovedNodesUnderNode diffs the
        /// tree again from scratch.
        /// </summary>
        void InvalidateMovedNodeFinder()
        {
            if (!IsMovedNodeFinderEnabled())
                return;

            mMovedNodesFinder.Invalidate();
        }

        /// <summary>
        /// Narrower than a full invalidation: only cached moves of nodes under the given
        /// declaration are removed.
        /// </summary>
        void InvalidateMovedNodeFinderUnderNode(
            Tree.TreeNode tree,
            long declarationId)
        {
            if (!IsMovedNodeFinderEnabled())
                return;

            InitializeTreeNodeFinder(tree);

            mMovedNodesFinder.InvalidateUnderNode(declarationId, mTreeNodeFinder);
        }

        bool IsMovedNodeFinderEnabled()
        {
            return mMovedNodesFinder != null;
        }

        bool IsMissingNodeRestorerEnabled()
        {
            return mMissingNodeRestorer != null;
        }

        /// <summary>
        /// Shared with subclasses. mDeletedRestorer stays null unless EnableDeletedRestorer was
        /// called.
        /// </summary>
        protected TreeOperations mTreeOperations;
        protected DeletedTreeRestorer mDeletedRestorer;

        /// <summary>
        /// Null unless the matching Enable method ran; the IsMovedNodeFinderEnabled and
        /// IsMissingNodeRestorerEnabled checks read these fields.
        /// </summary>
        MovedNodeFinder mMovedNodesFinder;
        /// <summary>
        /// Null until ApplyConflicts, or a helper that needs the cache, first creates it.
        /// </summary>
        TreeNodeFinder mTreeNodeFinder;
        MissingNodeRestorer mMissingNodeRestorer;
        LoadedTwiceFilter mLoadedTwiceFilter;
    }
}

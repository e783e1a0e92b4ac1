/*
 * Replays merge differences against a working copy of a base tree to check that each delete, add
 * and move can be applied, collecting them into a result array. Edits are made only on clones:
 * InitializeApplication clones the root, and TryGetNodeToProcess clones the path down to a node on
 * demand before it is changed. Caches map each item to its current node and parent id, record
 * which nodes are clones, and track child names per folder. With path-in-use protection on, failed
 * operations are retried with renamed paths, and any left over raise an error.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class TreeDependenciesChecker : DependenciesChecker
    {
        /// <summary>
        /// Root of the working tree; null after the root is deleted or after Clear.
        /// </summary>
        protected TreeNode mProcessedTree = null;
        /// <summary>
        /// Current node of each item in the working tree, either a base-tree node or its clone;
        /// FillCaches leaves out items under deleted or moved-away changed nodes.
        /// </summary>
        protected Dictionary<object, TreeNode> mNodeByItem = null;
        /// <summary>
        /// Parent item id of each item in the working tree; the root maps to null, which stops the
        /// climb in IsItemMovedInisideItself.
        /// </summary>
        protected Dictionary<object, object> mParentItemIdByItem = null;

        public TreeDependenciesChecker(TreeNode baseTree)
        {
            mBaseTree = baseTree;
            mBaseParentItemCache = new ParentItemCache(baseTree);
        }

        /// <summary>
        /// Answers from the base tree, not the working tree: true when the move's source parent
        /// lies inside the deleted item.
        /// </summary>
        public override bool IsSourceUnderDeleted(
            DiffMoved move, Difference deleted)
        {
            return mBaseParentItemCache.IsItemUnderFolder(
                move.SrcParentItemId, deleted.ItemId);
        }

        /// <summary>
        /// Turns on the second, renaming pass in ApplyAndSortOperations; it is off until this is
        /// called.
        /// </summary>
        internal void EnablePathInUseProtection()
        {
            mbIsPathInUseProtectionEnabled = true;
        }

        /// <summary>
        /// Each application starts from a fresh clone of the base root, so no state from an earlier
        /// run carries over.
        /// </summary>
        protected override void InitializeApplication()
        {
            Initialize(CloneNode(mBaseTree));
        }

        protected override void FinalizeApplication()
        {
            Clear();
        }

        protected override string GetLogPath(string path)
        {
            return path;
        }

        /// <summary>
        /// Removes the item's node from its cloned parent and drops it and its subtree from the
        /// caches. It fails with a message when the item, its parent id or its parent node is
        /// missing; deleting the root empties the working tree instead.
        /// </summary>
        protected override bool TryApplyDelete(Difference op, out string error)
        {
            error = string.Empty;

            TreeNode nodeToDelete;
            if (!mNodeByItem.TryGetValue(op.ItemId, out nodeToDelete))
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied." +
                    "Because the item is missing in the tree.",
                    op.Path, error);

                error = "Item cannot be deleted because it cannot be found.";

                return false;
            }

            // Deleting "/" leaves an empty working tree with empty caches.
            if (IsRoot(op))
            {
                Clear();
                Initialize(null);
                return true;
            }

            object srcParentId;
            if (!mParentItemIdByItem.TryGetValue(op.ItemId, out srcParentId))
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied." +
                    "Because the parent item cannot be found",
                    op.Path, error);

                error = "Item cannot be deleted because its parent cannot be found.";

                return false;
            }

            TreeNode parentNode;
            // The parent is cloned first, so the removal edits a working-tree node, not a
            // base-tree node.
            if (!TryGetNodeToProcess(srcParentId, out parentNode))
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied." +
                    "Because the parent cannot be found",
                    op.Path, error);

                error = "Item cannot be deleted because its parent cannot be found.";

                return false;
            }

            if (!parentNode.RemoveChild(nodeToDelete))
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied." +
                    "Because the node cannot be found.",
                    op.Path, error);

                error = "Item cannot be deleted because it cannot be found.";

                return false;
            }

            DeleteNodeFromCaches(parentNode, nodeToDelete);

            return true;
        }

        /// <summary>
        /// Adds a node under the parent's working copy and registers it in every cache, including
        /// the cloned set, since a new node belongs only to the working tree and needs no cloning.
        /// Adding "/" replaces the whole working tree with the new node.
        /// </summary>
        protected override bool TryApplyAdd(Difference op, out string error)
        {
            error = string.Empty;

            if (IsRoot(op))
            {
                Clear();
                Initialize(GetNodeToAdd(string.Empty, op));
                return true;
            }

            TreeNode parentNode;
            if (!TryGetNodeToProcess(op.ParentItemId, out parentNode))
            {
                LogApplyOperationError(
                    "The add operation for the item {0} cannot be applied." +
                    "Because the parent is missing", op.Path, error);

                error = "Item cannot be added because its parent cannot be found.";

                return false;
            }

            string name = MergePathOperations.GetName(op.Path);
            // The cached checker rejects a second add of the same name under one folder.
            if (mNameChecker.IsChildNameInUse(name, parentNode))
            {
                LogApplyOperationError(
                    "The add operation for the item {0} cannot be applied." +
                    "Because the path is already in use.", op.Path, error);

                error = "Item cannot be added because the path is already in use.";

                return false;
            }

            TreeNode nodeToAdd = GetNodeToAdd(name, op);
            parentNode.AddChildWithoutChecks(nodeToAdd);
            mClonedNodeByItem[nodeToAdd.ItemId] = nodeToAdd;
            mNodeByItem[nodeToAdd.ItemId] = nodeToAdd;
            mParentItemIdByItem[nodeToAdd.ItemId] = parentNode.ItemId;
            mNameChecker.AddNameInUse(name, parentNode);

            return true;
        }

        /// <summary>
        /// Renames the item's node and reparents it when the parent changes. Checks run in this
        /// order: the source parent id is known, and the destination parent and the item can be
        /// cloned. Unless nothing changes, the source parent must also be cloned, the new name must
        /// be free, and a folder must not move inside itself.
        /// </summary>
        protected override bool TryApplyMove(DiffMoved op, out string error)
        {
            error = string.Empty;

            object srcParentItemId;
            if (!mParentItemIdByItem.TryGetValue(op.ItemId, out srcParentItemId))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the src parent item cannot be found.",
                    op.SrcPath, op.DstPath, error);

                error = "Item cannot be moved because it cannot be found.";

                return false;
            }

            TreeNode dstParentNode;
            if (!TryGetNodeToProcess(op.DstParentItemId, out dstParentNode))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the dst parent cannot be found.",
                    op.SrcPath, op.DstPath, error);

                error = "Item cannot be moved because its destination cannot be found.";

                return false;
            }

            TreeNode nodeToMove;
            if (!TryGetNodeToProcess(op.ItemId, out nodeToMove))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the item cannot be found.",
                    op.SrcPath, op.DstPath, error);

                error = "Item cannot be moved because it cannot be found.";

                return false;
            }

            string name = MergePathOperations.GetName(op.DstPath);

            // A move to the same parent under the same name succeeds at once; the name check below
            // would otherwise find the item's own name in use and reject it.
            if (srcParentItemId.Equals(dstParentNode.ItemId) &&
                name.Equals(nodeToMove.Name))
                return true;

            TreeNode srcParentNode;
            if (!TryGetNodeToProcess(srcParentItemId, out srcParentNode))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the src parent cannot be found.",
                    op.SrcPath, op.DstPath, error);

                error = "Item cannot be moved because its source parent cannot be found.";

                return false;
            }

            if (mNameChecker.IsChildNameInUse(name, dstParentNode))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the dst path is already in use.",
                    op.SrcPath, op.DstPath, error);

                error = "Item cannot be moved because the destination path is already in use.";

                return false;
            }

            // Only a folder with children can create a cycle, so the ancestor walk is skipped for
            // leaves.
            if (nodeToMove.HasChildren &&
            IsItemMovedInisideItself(op.ItemId, op.DstParentItemId))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the item dst path is inside the own item",
                    op.SrcPath, op.DstPath, error);

                error = "Item cannot be moved because the destination folder is a subfolder of the source folder.";

                return false;
            }

            // The old name is freed before the new one is taken, so a rename within one folder
            // leaves the name cache consistent.
            mNameChecker.DeleteNameInUse(nodeToMove.Name, srcParentNode);
            mNameChecker.AddNameInUse(name, dstParentNode);
            nodeToMove.Name = name;

            // A rename within one folder only changes the name; tree links and the parent cache
            // stay as they are.
            if (srcParentNode == dstParentNode)
                return true;

            srcParentNode.RemoveChild(nodeToMove);
            dstParentNode.AddChildWithoutChecks(nodeToMove);
            mParentItemIdByItem[nodeToMove.ItemId] = dstParentNode.ItemId;

            return true;
        }

        /// <summary>
        /// Runs the inherited ordered pass first; if protection is enabled, leftover operations get
        /// a renaming pass, and anything still queued raises the error built from the remaining
        /// operations.
        /// </summary>
        protected override void ApplyAndSortOperations(
            Queue<Difference> operations, DifferenceArray result)
        {
            TryToApplyAndSortOperations(operations, result);

            if (mbIsPathInUseProtectionEnabled && operations.Count > 0)
                TryToProtectAndSortOperations(operations, result);

            if (operations.Count == 0)
                return;

            throw BuildOperationsCannotBeAppliedError(operations);
        }

        /// <summary>
        /// Cycles through the queue, applying each operation with a free path where needed.
        /// noApplyCount counts consecutive failures and resets on any success, so the loop ends
        /// once every remaining operation has failed in a row; with three left, three failures in a
        /// row end it. The original operation, not the renamed one, is added to result.
        /// </summary>
        void TryToProtectAndSortOperations(
            Queue<Difference> operations, DifferenceArray result)
        {
            int noApplyCount = 0;

            while (operations.Count > 0 && noApplyCount < operations.Count)
            {
                string error;
                Difference operation = operations.Dequeue();
                Difference opToApply = GetProtectedOperationToApply(operation);

                if (ApplyOperation(opToApply, out error))
                {
                    noApplyCount = 0;
                    result.Add(operation);
                }
                else
                {
                    ++noApplyCount;
                    operations.Enqueue(operation);
                }
            }
        }

        /// <summary>
        /// Returns the operation unchanged unless it is a non-xlink add or a move whose name is
        /// already used under its parent. Otherwise it rebuilds the operation with the last path
        /// segment replaced by a free name from ConflictPath under the same parent path; a move
        /// keeps its source path and parent ids, and an add keeps its status.
        /// </summary>
        Difference GetProtectedOperationToApply(Difference op)
        {
            if ((op.Status != Difference.DiffNodeStatus.Added) &&
                op.Status != Difference.DiffNodeStatus.Moved)
                return op;

            if (op.Status == Difference.DiffNodeStatus.Added &&
                XlinkChecker.IsXlinkDiff(op))
                return op;

            TreeNode parentNode;
            if (!TryGetNodeToProcess(op.ParentItemId, out parentNode))
                return op;

            string name = MergePathOperations.GetName(op.Path);
            if (!mNameChecker.IsChildNameInUse(name, parentNode))
                return op;

            string notUsedPath = MergePathOperations.CombineCmPath(
                             MergePathOperations.GetParent(op.Path),
                             ConflictPath.GetNotUsedPath(
                                 name, new CheckChildNameInUse(parentNode, mNameChecker)));

            if (op.Status == Difference.DiffNodeStatus.Moved)
            {
                DiffMoved opToMove = (DiffMoved)op;
                return new DiffMoved(
                    opToMove.RevInfo, opToMove.DstRevInfo,
                    opToMove.ItemFSProtection,
                    opToMove.SrcPath, opToMove.SrcParentItemId,
                    notUsedPath, opToMove.DstParentItemId);
            }

            return new DiffChanged(
                op.RevInfo, op.ItemFSProtection,
                notUsedPath, op.ParentItemId,
                op.Status, op.Base, op.BaseItemFSProtection);
        }

        /// <summary>
        /// Climbs parent ids from the destination parent toward the root and returns true if it
        /// meets the moved item. Moving A into A/B/C: C's parent is B, B's parent is A, and
        /// reaching A returns true. It returns false at the root, whose parent is null, or at an id
        /// missing from the cache.
        /// </summary>
        bool IsItemMovedInisideItself(object mvItemId, object dstParentItemId)
        {
            object itemId = dstParentItemId;
            object parentItemId;

            while (mParentItemIdByItem.TryGetValue(itemId, out parentItemId))
            {
                if (parentItemId == null)
                    return false;

                if (itemId.Equals(mvItemId))
                    return true;

                itemId = parentItemId;
            }
            return false;
        }

        /// <summary>
        /// Returns the working-tree node for an item, cloning it first if needed. The item and each
        /// uncloned ancestor go on a stack until a cloned ancestor is reached; they are then popped
        /// top down, and each clone replaces the original node in its parent by reference. For
        /// R/A/B with only R cloned, asking for B clones A into R, then B into A's clone.
        /// </summary>
        bool TryGetNodeToProcess(object itemId, out TreeNode node)
        {
            if (mClonedNodeByItem.TryGetValue(itemId, out node))
                return true;

            Stack<object> cloneNodeToCopy = new Stack<object>();

            cloneNodeToCopy.Push(itemId);

            object parentItemId;
            while (mParentItemIdByItem.TryGetValue(itemId, out parentItemId) &&
                   !mClonedNodeByItem.ContainsKey(parentItemId))
            {
                cloneNodeToCopy.Push(parentItemId);
                itemId = parentItemId;
            }

            /* User could always delete or move the changed parent (in CLI => error)
             * In this scenario mNodeByItem would not contains the child item id because
             * mNodeByItem is filled recursively from the base tree top to bottom. So if we arrive to the item id but the parent
             * is missing we know toat we are in the scenario that user marked for delete or move up to new parent
             */
            if (!mParentItemIdByItem.TryGetValue(itemId, out parentItemId))
                return false;

            while (cloneNodeToCopy.Count > 0)
            {
                itemId = cloneNodeToCopy.Pop();
                // The parent is already cloned here, either found by the climb or cloned on the
                // previous iteration.
                TreeNode parentNode = mClonedNodeByItem[mParentItemIdByItem[itemId]];

                TreeNode nodeToClone;
                if (!mNodeByItem.TryGetValue(itemId, out nodeToClone))
                    return false;

                node = CloneNode(nodeToClone);

                TreeNodeServer.ReplaceChildByReference(
                    parentNode, node, nodeToClone);

                mNodeByItem[itemId] = node;
                mClonedNodeByItem[itemId] = node;
            }
            return true;
        }

        /// <summary>
        /// Frees the deleted name under its parent and removes the node's own entries from the
        /// three item caches before its descendants are handled.
        /// </summary>
        void DeleteNodeFromCaches(TreeNode parentNode, TreeNode nodeToDelete)
        {
            mNameChecker.DeleteNameInUse(nodeToDelete.Name, parentNode);

            mParentItemIdByItem.Remove(nodeToDelete.ItemId);
            mNodeByItem.Remove(nodeToDelete.ItemId);
            mClonedNodeByItem.Remove(nodeToDelete.ItemId);

            // Descendants are removed from the caches breadth-first, including their cloned-node
            // entries.
            if (!nodeToDelete.HasChildren)
                return;

            Queue<TreeNode> subtree = new Queue<TreeNode>();

            subtree.Enqueue(nodeToDelete);

            while (subtree.Count > 0)
            {
                TreeNode node = subtree.Dequeue();
                // Drops the cached child names of each removed folder.
                mNameChecker.CleanNodeChildren(node);

                foreach (TreeNode child in node.Children)
                {
                    mParentItemIdByItem.Remove(child.ItemId);
                    mNodeByItem.Remove(child.ItemId);
                    mClonedNodeByItem.Remove(child.ItemId);

                    if (child.HasChildren)
                        subtree.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Resets every cache for a new working tree; only the root is marked as cloned, so other
        /// nodes are cloned lazily by TryGetNodeToProcess. A null tree leaves the caches empty.
        /// </summary>
        void Initialize(TreeNode processedTree)
        {
            mProcessedTree = processedTree;
            mNameChecker = new NameInUseCachedChecker();
            mClonedNodeByItem = new Dictionary<object, TreeNode>();
            mParentItemIdByItem = new Dictionary<object, object>();
            mNodeByItem = new Dictionary<object, TreeNode>();

            if (processedTree == null)
                return;

            mClonedNodeByItem[mProcessedTree.ItemId] = mProcessedTree;

            FillCaches(processedTree, mNodeByItem, mParentItemIdByItem);
        }

        /// <summary>
        /// Walks the tree breadth-first, recording each kept node and its parent id, with the
        /// root's parent as null. A node rejected by IsNodeNeeded is never enqueued, so its whole
        /// subtree is left out.
        /// </summary>
        void FillCaches(TreeNode tree,
                        Dictionary<object, TreeNode> nodeByItem,
                        Dictionary<object, object> parentByItem)
        {
            nodeByItem[tree.ItemId] = tree;
            parentByItem[tree.ItemId] = null;

            if (!tree.HasChildren)
                return;

            Queue<TreeNode> subtree = new Queue<TreeNode>();

            subtree.Enqueue(tree);

            while (subtree.Count > 0)
            {
                TreeNode node = subtree.Dequeue();

                foreach (TreeNode child in node.Children)
                {
                    if (!IsNodeNeeded(child))
                        continue;

                    nodeByItem[child.ItemId] = child;
                    parentByItem[child.ItemId] = node.ItemId;

                    if (child.HasChildren)
                        subtree.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Keeps every plain node, and each changed node that is neither deleted nor the source of
        /// a move.
        /// </summary>
        static bool IsNodeNeeded(TreeNode node)
        {
            if (!(node is TreeChangedNode))
                return true;

            TreeChangedNode changedNode = (TreeChangedNode)node;
            return !changedNode.Deleted && !changedNode.MovedSrc;
        }

        /// <summary>
        /// Empties and then nulls every cache, so they stay null until Initialize runs again.
        /// </summary>
        void Clear()
        {
            mClonedNodeByItem.Clear();
            mNodeByItem.Clear();
            mParentItemIdByItem.Clear();

            mNameChecker = null;
            mParentItemIdByItem = null;
            mClonedNodeByItem = null;
            mNodeByItem = null;
            mProcessedTree = null;
        }

        /// <summary>
        /// Builds the node for an add from the difference's revision and protection, and wraps it
        /// as an XlinkTreeNode when GetDifferenceXlink returns an xlink.
        /// </summary>
        TreeNode GetNodeToAdd(string name, Difference add)
        {
            TreeNode nodeToAdd = new TreeNode(name, add.RevInfo, add.ItemFSProtection);

            Xlink xlink = GetDifferenceXlink(add);

            if (xlink == null)
                return nodeToAdd;

            return new XlinkTreeNode(nodeToAdd, xlink);
        }

        /// <summary>
        /// Copies name, revision and protection into a new node. An xlink node is returned without
        /// children; otherwise the source's children are attached with TreeNodeServer.SetChildren.
        /// </summary>
        static TreeNode CloneNode(TreeNode node)
        {
            TreeNode nodeWithoutChildren = new TreeNode(
                node.Name, node.RevInfo, node.ItemFSProtection);

            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return new XlinkTreeNode(
                    nodeWithoutChildren, XlinkTreeNode.GetXlink(node));
            }

            if (!node.HasChildren)
                return nodeWithoutChildren;

            TreeNodeServer.SetChildren(nodeWithoutChildren, node, true);

            return nodeWithoutChildren;
        }

        /// <summary>
        /// The root is recognised by a parent item id of -1 together with the path "/".
        /// </summary>
        static bool IsRoot(Difference op)
        {
            return op.ParentItemId == -1 &&
                   op.Path == "/";
        }

        /// <summary>
        /// Template for each application; it is only cloned, never edited here.
        /// </summary>
        TreeNode mBaseTree;
        ParentItemCache mBaseParentItemCache;
        /// <summary>
        /// Items whose working-tree node is a clone or a new node, and so may be edited in place.
        /// </summary>
        Dictionary<object, TreeNode> mClonedNodeByItem;
        NameInUseCachedChecker mNameChecker;
        bool mbIsPathInUseProtectionEnabled;

        /// <summary>
        /// Adapts the cached name checker to ConflictPath so candidate names are tested against one
        /// folder's children.
        /// </summary>
        class CheckChildNameInUse : ConflictPath.ICheckPathInUse
        {
            internal CheckChildNameInUse(TreeNode node, NameInUseCachedChecker nameChecker)
            {
                mNode = node;
                mNameChecker = nameChecker;
            }

            string ConflictPath.ICheckPathInUse.GetPathSeparator()
            {
                return "/";
            }

            bool ConflictPath.ICheckPathInUse.IsPathInUse(string name)
            {
                return mNameChecker.IsChildNameInUse(name, mNode);
            }

            readonly NameInUseCachedChecker mNameChecker;
            readonly TreeNode mNode;
        }
    }
}

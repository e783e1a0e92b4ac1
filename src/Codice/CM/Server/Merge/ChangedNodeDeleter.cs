/*
 * Removes a subtree from a changed-node tree and reduces the changes beneath it to as few entries
 * as possible. Removable childless entries are dropped, and nodes that must stay, such as the
 * deleted root itself or directories still holding entries, become Deleted. Delete walks the
 * subtree breadth-first, handles leaves as it meets them and stacks the remaining directories so
 * they are handled after their descendants. A ChangedParentFinder built over the whole tree
 * answers parent lookups. Every add or remove of a child also updates that finder and the
 * SimpleCopiedItems set, keeping both in step with the tree. Moves are resolved from their
 * destination side.
 */
using Codice.CM.Common.Tree;

using Codice.CM.Server.PartialTrees;

namespace Codice.CM.Server.Merge
{
    internal static class ChangedNodeDeleter
    {
        /// <summary>
        /// A node with no children is handled at once; its parent is passed as null so DeleteNode
        /// resolves it through the finder.
        /// </summary>
        internal static void Delete(
            TreeChangedNode node,
            TreeChangedNode tree,
            SimpleCopiedItems simpleCopied)
        {
            ChangedParentFinder parentFinder = new ChangedParentFinder(tree);

            if (!node.HasChildren)
            {
                DeleteNode(node, null, node, 
                    parentFinder, simpleCopied);

                return;
            }

            var pending = new System.Collections.Generic.Queue<TreeChangedNode>();
            var pendingDirectories = new System.Collections.Generic.Stack<TreeChangedNode>();

            pending.Enqueue(node);

            while (pending.Count > 0)
            {
                TreeChangedNode chgNode = pending.Dequeue();

                // Iterates a copy of the children because more than one may be removed in one step.
                TreeNode[] children = new TreeNode[chgNode.ChildrenCount];
                for (int k = 0; k < children.Length; k++)
                    children[k] = chgNode.GetChild(k);

                // Children that are not TreeChangedNode are detached directly, and move sources
                // are left for their destination to resolve. Leaves are deleted now, and
                // directories are queued for a later pass.
                for (int i = children.Length - 1; i >= 0; i--)
                {
                    TreeNode child = children[i];
                    TreeChangedNode chgChild = child as TreeChangedNode;

                    if (chgChild == null)
                    {
                        // The position is searched again because earlier removals in this loop may
                        // have shifted the children.
                        chgNode.RemoveChildAt(IndexOfChild(chgNode, child));
                        continue;
                    }

                    if (chgChild.MovedSrc)
                        continue;

                    if (!chgChild.HasChildren)
                    {
                        DeleteNode(
                            chgChild, chgNode, node,
                            parentFinder, simpleCopied);

                        continue;
                    }

                    pending.Enqueue(chgChild);
                }

                if (!chgNode.HasChildren)
                {
                    DeleteNode(chgNode, null, node,
                        parentFinder, simpleCopied);
                    continue;
                }

                // Directories are pushed in breadth-first order, so they pop deepest first and
                // each is revisited only after everything below it has been processed. One that
                // still has children then becomes Deleted, because CanBeRemoved refuses nodes with
                // children.
                pendingDirectories.Push(chgNode);
            }

            while (pendingDirectories.Count > 0)
            {
                DeleteNode(pendingDirectories.Pop(), null, node,
                    parentFinder, simpleCopied);
            }
        }

        /// <summary>
        /// A removable move destination whose source is also under a Deleted node or the deleted
        /// root removes both move entries. It then prunes the emptied Deleted ancestors of the
        /// source. Otherwise the move is collapsed into a Deleted entry at the source location.
        /// </summary>
        static void DeleteNode(
            TreeChangedNode node,
            TreeChangedNode parent,
            TreeChangedNode deletedRoot,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            if (node.MovedSrc)
                return;

            // cases:
            // * Added that was copied from not changed
            // * inside deleted path: Changed -> Changed(from decendant), Added -> Deleted
            // * Moved -> restore move from descendant
            // we don't generate DX entries here (the client side does it) in order to keep the trees simple
            // both client and server need apply the DX logic.
            if (!CanBeRemoved(node, deletedRoot, parentFinder, simpleCopied))
            {
                ConvertToDeleted(node, parentFinder, simpleCopied);
                return;
            }

            if (!node.MovedDst)
            {
                RemoveChangedChild(
                    parent ?? parentFinder.GetParent(node),
                    node, parentFinder, simpleCopied);
                return;
            }

            TreeMovedNode mvDst = (TreeMovedNode)node;
            TreeMovedNode mvSrc = mvDst.GetSource();

            TreeChangedNode parentDst = parentFinder.GetParent(mvDst);
            TreeChangedNode parentSrc = parentFinder.GetParent(mvSrc);

            if (parentSrc.Deleted || IsUnderDeleted(mvSrc, deletedRoot, parentFinder))
            {
                RemoveChangedChild(parentSrc, mvSrc, parentFinder, simpleCopied);
                RemoveChangedChild(parentDst, mvDst, parentFinder, simpleCopied);

                RemovedUnneededDeleted(parentSrc, parentFinder, simpleCopied);
                return;
            }

            ConvertToDeleted(node, parentFinder, simpleCopied);
        }

        static void SetChangedAsDeleted(
            TreeChangedNode node,
            SimpleCopiedItems simpleCopied)
        {
            node.Status = TreeNodeStatus.Deleted;
            node.CheckedOut = false;

            simpleCopied.RemoveSimpleCopied(node.ItemId);
        }

        /// <summary>
        /// Walks upward from a Deleted node, removing each childless Deleted node whose parent is
        /// also Deleted. It stops at the first node that still has children, is not Deleted, or has
        /// a parent that is not Deleted, so the top Deleted node of a chain is kept. Example:
        /// Deleted /a holding an emptied Deleted /a/b removes /a/b, then stops at /a because its
        /// parent is not Deleted.
        /// </summary>
        static void RemovedUnneededDeleted(
            TreeChangedNode chg,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            TreeChangedNode parent;
            while (chg != null && chg.Deleted)
            {
                if (chg.HasChildren)
                    return;

                parent = parentFinder.GetParent(chg);

                if (parent == null || !parent.Deleted)
                    return;

                RemoveChangedChild(parent, chg, parentFinder, simpleCopied);

                chg = parent;
            }
        }

        /// <summary>
        /// For a move destination, both parents are looked up before anything is removed, because
        /// the finder picks its map from the node's current status. The move is then replaced by a
        /// plain node under the source's parent. That node is named as the source, carries the
        /// destination's revision and children, and is then marked Deleted.
        /// </summary>
        static void ConvertToDeleted(
            TreeChangedNode node,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            if (node.Deleted)
                return;

            if (!node.MovedDst)
            {
                SetChangedAsDeleted(node, simpleCopied);
                return;
            }

            TreeMovedNode mvDst = (TreeMovedNode)node;
            TreeMovedNode mvSrc = GetMovedSource(mvDst);

            TreeChangedNode parentDst = parentFinder.GetParent(mvDst);
            TreeChangedNode parentSrc = parentFinder.GetParent(mvSrc);

            node = ConvertMovedToNormal(mvDst, mvSrc.Name);

            RemoveChangedChild(parentSrc, mvSrc, parentFinder, simpleCopied);
            RemoveChangedChild(parentDst, mvDst, parentFinder, simpleCopied);

            AddChangedChild(parentSrc, node, parentFinder);

            SetChangedAsDeleted(node, simpleCopied);
        }

        static void AddChangedChild(
            TreeChangedNode parent,
            TreeChangedNode child,
            ChangedParentFinder parentFinder)
        {
            parent.AddChildWithoutChecks(child);
            parentFinder.UpdateParent(child, parent);
        }

        /// <summary>
        /// The finder entry is removed while the child still has its current status, since that
        /// status selects which map is cleared.
        /// </summary>
        static void RemoveChangedChild(
            TreeChangedNode parent,
            TreeChangedNode child,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            parent.RemoveChild(child);
            parentFinder.RemoveParent(child);

            simpleCopied.RemoveSimpleCopied(child.ItemId);
        }

        /// <summary>
        /// Beyond name, revision and Normal status, only protection and checkin data are copied;
        /// children are attached through TreeNodeServer.SetChildren without recursion.
        /// </summary>
        static TreeChangedNode ConvertMovedToNormal(TreeMovedNode mvDst, string srcName)
        {
            TreeChangedNode node = new TreeChangedNode(
                srcName, mvDst.RevInfo, TreeNodeStatus.Normal);

            node.ItemFSProtection = mvDst.ItemFSProtection;
            node.CheckinData = mvDst.CheckinData;

            if (!mvDst.HasChildren)
                return node;

            TreeNodeServer.SetChildren(node, mvDst, /*recursive*/false);

            return node;
        }

        /// <summary>
        /// Childless additions and simple copies are always removable, and so is any other
        /// childless node below the deleted root. The root itself is removable only when it is a
        /// move destination whose source lies under a Deleted node or under the root.
        /// </summary>
        static bool CanBeRemoved(
            TreeChangedNode node,
            TreeChangedNode deletedRoot,
            ChangedParentFinder parentFinder,
            SimpleCopiedItems simpleCopied)
        {
            if (node.HasChildren)
                return false;

            if (node.Added)
                return true;

            if (node.Copied && simpleCopied.IsSimpleCopied(node.ItemId))
                return true;

            if (node != deletedRoot)
                return true;

            if (!node.MovedDst)
                return false;

            TreeMovedNode mvSrc = GetMovedSource((TreeMovedNode)node);

            return IsUnderDeleted(mvSrc, deletedRoot, parentFinder);
        }

        /// <summary>
        /// Checks the node itself and then each ancestor; reaching the tree root, whose recorded
        /// parent is null, ends the walk with false.
        /// </summary>
        static bool IsUnderDeleted(
            TreeChangedNode chg,
            TreeChangedNode deletedRoot,
            ChangedParentFinder parentFinder)
        {
            while (chg != null)
            {
                if (chg.Deleted)
                    return true;

                if (chg == deletedRoot)
                    return true;

                chg = parentFinder.GetParent(chg);
            }

            return false;
        }

        static int IndexOfChild(TreeChangedNode parent, TreeNode child)
        {
            for (int i = 0; i < parent.ChildrenCount; i++)
            {
                if (parent.GetChild(i) == child)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Throws instead of returning null, so callers can use the source's parent and name
        /// directly.
        /// </summary>
        static TreeMovedNode GetMovedSource(TreeMovedNode mvDst)
        {
            TreeMovedNode mvSrc = mvDst.GetSource();

            if (mvSrc == null)
                throw new System.Exception(string.Format(
                    "The moved source cannot be null for {0}", mvDst.ItemId));
            return mvSrc;
        }
    }
}

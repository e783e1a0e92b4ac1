/*
 * Removes a deleted subtree from a tree of pending changes, deciding for each node whether it
 * vanishes entirely or stays as a Deleted entry. Delete walks the subtree breadth-first, detaches
 * children that are not changed nodes, skips move sources, handles leaves at once and defers inner
 * nodes to a stack so they come after their descendants. DeleteNode chooses between removal and
 * ConvertToDeleted, and cancels a move when its source is going away too. ConvertToDeleted
 * restores replaced data, merges with a sibling already deleted for the same item and logs such
 * clashes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.Client.Common.Tree
{
    public static class ChangedNodeDeleter
    {
        public static void Delete(TreeChangedNode deleted)
        {
            // A childless node needs no walk. Otherwise children are scanned from last to first so
            // that RemoveChildAt(i) never shifts an index that is still to be visited.
            if (!deleted.HasChildren)
            {
                DeleteNode(deleted, deleted);
                return;
            }

            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            Stack<TreeChangedNode> postNodes = new Stack<TreeChangedNode>();
            nodes.Enqueue(deleted);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();

                for (int i = node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = node.GetChildAt(i);

                    TreeChangedNode childNode = child as TreeChangedNode;

                    // Children that are not TreeChangedNode are detached at once.
                    if (childNode == null)
                    {
                        node.RemoveChildAt(i);
                        continue;
                    }

                    // Move sources are neither entered nor deleted, matching DeleteNode, which
                    // leaves them in place.
                    if (childNode.MovedSrc)
                        continue;

                    nodes.Enqueue(childNode);
                }

                // Checked after the scan, so a node that held only detached children now counts as
                // a leaf and is deleted in this pass.
                if (!node.HasChildren)
                {
                    DeleteNode(node, deleted);
                    continue;
                }

                // Breadth-first order puts parents before children. Popping this stack later
                // handles each inner node only after its descendants were removed or converted, so
                // CanBeRemoved sees its final child count.
                postNodes.Push(node);
            }

            while (postNodes.Count > 0)
            {
                TreeChangedNode node = postNodes.Pop();

                DeleteNode(node, deleted);
            }
        }

        static void DeleteNode(
            TreeChangedNode node,
            TreeChangedNode deletedRoot)
        {
            // Moved src are not actually deleted
            if (node.MovedSrc)
                return;

            if (!CanBeRemoved(node, deletedRoot))
            {
                ConvertToDeleted(node);
                return;
            }

            if (!node.MovedDst)
            {
                node.Parent.RemoveChildByReference(node);
                return;
            }

            TreeMovedNode moveDst = (TreeMovedNode)node;
            TreeMovedNode moveSrc = moveDst.GetSource();

            // If the source sits under a Deleted parent or inside the deleted subtree, the move is
            // cancelled. Both ends are removed, and Deleted ancestors of the source that were left
            // empty are pruned.
            if (moveSrc.Parent.Deleted || IsUnderDeleted(moveSrc, deletedRoot))
            {
                TreeChangedNode moveSrcParent = moveSrc.Parent;
                TreeChangedNode moveDstParent = moveDst.Parent;

                moveSrcParent.RemoveChildByReference(moveSrc);
                moveDstParent.RemoveChildByReference(moveDst);
                RemovedUnneededDeleted(moveSrcParent);

                return;
            }

            // Otherwise the source survives, so the destination becomes a Deleted node named like
            // the source and placed under the source's parent.
            ConvertToDeleted(moveDst);
        }

        /// <summary>
        /// A node with children is never removed outright. A copied or added node can be, and so
        /// can any node other than the root. The root itself can be removed only if a sibling
        /// already records its item as deleted or, when it is a move destination, if its source's
        /// parent is Deleted.
        /// </summary>
        static bool CanBeRemoved(
            TreeChangedNode node,
            TreeChangedNode deletedRoot)
        {
            if (node.HasChildren)
                return false;

            if (node.SimpleCopied)
                return true;

            if (node.Added)
                return true;

            if (node != deletedRoot)
                return true;

            if (!node.MovedDst)
                return IsAlreadyDeleted(node);

            TreeMovedNode moveDst = (TreeMovedNode)node;
            TreeMovedNode moveSrc = moveDst.GetSource();

            if (moveSrc == null)
                throw new NotSupportedException(String.Format(
                    "The move source cannot be null for {0}",
                    node.GetCmPath()));

            return moveSrc.Parent.Deleted;
        }

        /// <summary>
        /// Nodes that are already deleted are left alone. A move destination is first rebuilt as a
        /// normal node under the source's parent, replacing both move ends, and the later steps act
        /// on that new node. Then the replaced revision and protection are restored and the
        /// checkout flag is cleared.
        /// </summary>
        static void ConvertToDeleted(TreeChangedNode node)
        {
            if (node.Deleted)
                return;

            if (node.MovedDst)
            {
                TreeMovedNode moveDst = (TreeMovedNode)node;
                TreeMovedNode moveSrc = moveDst.GetSource();

                if (moveSrc == null)
                    throw new NotSupportedException(String.Format(
                        "The move source cannot be null for {0}",
                        node.GetCmPath()));

                TreeChangedNode moveDstParent = moveDst.Parent;
                TreeChangedNode moveSrcParent = moveSrc.Parent;

                node = TreeMovedNodeConverter.ConvertMovedToNormalChangedNode(moveDst);
                node.Name = moveSrc.Name;

                moveDstParent.RemoveChildByReference(moveDst);
                moveSrcParent.RemoveChildByReference(moveSrc);
                moveSrcParent.AddChildWithoutChecks(node);
            }

            RestoreReplaceRev(node);
            RestoreReplaceFsProtection(node);

            node.Status = TreeNodeStatus.Deleted;
            node.CheckedOut = false;

            // A sibling already Deleted for the same item is merged. Whichever side has no
            // children is dropped; otherwise the old sibling's children join this node and the old
            // sibling is removed.
            TreeChangedNode oldDeletedBro = GetDeletedBrotherByItem(node);

            if (oldDeletedBro == null)
                return;

            if (!oldDeletedBro.HasChildren)
            {
                mLog.ErrorFormat("The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Deleted at '{2}' without children is omitted",
                    node.ItemId,
                    node.Parent.GetCmPath(),
                    oldDeletedBro.Name,
                    node.Name);

                oldDeletedBro.Parent.RemoveChildByReference(oldDeletedBro);
                return;
            }

            if (!node.HasChildren)
            {
                mLog.ErrorFormat("The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Deleted at '{2}' without children is omitted",
                    node.ItemId,
                    node.Parent.GetCmPath(),
                    oldDeletedBro.Name,
                    node.Name);

                node.Parent.RemoveChildByReference(node);
                return;
            }

            mLog.ErrorFormat("The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Children are combined at '{3}' and '{2} is omitted.",
                node.ItemId,
                node.Parent.GetCmPath(),
                oldDeletedBro.Name,
                node.Name);

            CombineChildren(node, oldDeletedBro.Children);
            oldDeletedBro.Parent.RemoveChildByReference(oldDeletedBro);
        }

        /// <summary>
        /// Matches old children to node's children by ItemId. Unmatched children are added. When
        /// both sides are Deleted, their children merge recursively and the old one is dropped. Any
        /// other clash is logged and the old child is still added.
        /// </summary>
        static void CombineChildren(
            TreeChangedNode node,
            IEnumerable oldDeletedChildren)
        {
            if (oldDeletedChildren == null)
                return;

            foreach(TreeChangedNode oldDeletedChild in oldDeletedChildren)
            {
                TreeChangedNode samChild = GetChildByItem(
                    node, oldDeletedChild.ItemId);

                if (samChild == null)
                {
                    node.AddChild(oldDeletedChild);
                    continue;
                }

                // Lets omit deleted repetead at one op for now
                if (samChild.Deleted && oldDeletedChild.Deleted)
                {
                    CombineChildren(samChild, oldDeletedChild.Children);

                    mLog.DebugFormat("The item {0} is deleted twice at '{1}' & '{2}'. Omitted '{2}'.",
                        samChild.Status,
                        samChild.GetCmPath(),
                        oldDeletedChild.GetCmPath());

                    continue;
                }

                mLog.ErrorFormat("There are 2 different changes for item {0} (at '{1}' & '{2}').",
                    samChild.ItemId,
                    samChild.GetCmPath(),
                    oldDeletedChild.GetCmPath());

                node.AddChild(oldDeletedChild);
            }
        }

        /// <summary>
        /// True when deletedRoot is node itself or one of its ancestors, found by walking Parent
        /// links.
        /// </summary>
        static bool IsUnderDeleted(
            TreeChangedNode node,
            TreeChangedNode deletedRoot)
        {
            TreeChangedNode current = node;

            while (current != null)
            {
                if (current == deletedRoot)
                    return true;

                current = current.Parent;
            }

            return false;
        }

        static void RestoreReplaceFsProtection(TreeChangedNode node)
        {
            if (!node.IsReplacedFsProtection)
                return;

            node.ItemFSProtection = node.ReplacedFsProtection;
            node.CleanReplacedFsProtection();
        }

        static void RestoreReplaceRev(TreeChangedNode node)
        {
            if (!node.Replaced)
                return;

            node.UpdateRevisionInfo(node.ReplacedRevInfo);
            node.SetAsReplaced(null);
        }

        /// <summary>
        /// Walks upward, removing the current node while it is Deleted, childless and under a
        /// Deleted parent. For example, if Deleted 'a' holds only Deleted 'b' and 'b' has lost its
        /// last child, 'b' is removed and then 'a' is checked against its own parent.
        /// </summary>
        static void RemovedUnneededDeleted(TreeChangedNode node)
        {
            TreeChangedNode current = node;

            while (current != null)
            {
                if (!current.Deleted)
                    break;

                if (current.HasChildren)
                    break;

                TreeChangedNode parent = current.Parent;

                if (parent == null)
                    break;

                if (!parent.Deleted)
                    break;

                parent.RemoveChildByReference(current);
                current = parent;
            }
        }

        /// <summary>
        /// True, with an error logged, when a sibling already records the same item as deleted,
        /// which makes this root entry redundant.
        /// </summary>
        static bool IsAlreadyDeleted(TreeChangedNode node)
        {
            TreeChangedNode oldDeletedBro = GetDeletedBrotherByItem(node);

            if (oldDeletedBro == null)
                return false;

            mLog.ErrorFormat("The item {0} under '{1}' is deleted twice (name '{2}' and '{3}'). Deleted at '{3}' without children is omitted",
                    node.ItemId,
                    node.Parent.GetCmPath(),
                    oldDeletedBro.Name,
                    node.Name);

            return true;
        }

        /// <summary>
        /// Returns the first other sibling that is Deleted and has an ItemId equal under Equals, or
        /// null. The node must have a parent.
        /// </summary>
        static TreeChangedNode GetDeletedBrotherByItem(TreeChangedNode node)
        {
            foreach (TreeNode child in node.Parent.Children)
            {
                if (child == node)
                    continue;

                TreeChangedNode changedSibling = child as TreeChangedNode;

                if (changedSibling == null)
                    continue;

                if (!changedSibling.Deleted)
                    continue;

                if (!changedSibling.ItemId.Equals(node.ItemId))
                    continue;

                return changedSibling;
            }

            return null;
        }

        /// <summary>
        /// Returns the child with an equal ItemId, or null. A match that is not a TreeChangedNode
        /// also gives null.
        /// </summary>
        static TreeChangedNode GetChildByItem(
            TreeChangedNode node,
            object itemId)
        {
            foreach (TreeNode child in node.Children)
            {
                TreeChangedNode changedChild = child as TreeChangedNode;

                if (child.ItemId.Equals(itemId))
                    return changedChild;
            }

            return null;
        }

        static readonly ILog mLog = LogManager.GetLogger("TreeOperations");
    }
}

/*
 * Removes from a changed tree the nodes that have no change of their own and no changed
 * descendants. Nodes are gathered breadth-first onto a stack and popped in reverse, so every child
 * is handled before its parent, and the parent then sees its child list after pruning. A
 * checked-out directory loses that flag once it is empty. A normal node survives only with
 * children or as a checked-out file, and a deleted node only with children or under a parent that
 * is not deleted. Added nodes are never removed, and neither is the root, since it has no parent.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class ChangedTreePruner
    {
        internal static void PruneTree(TreeChangedNode chgTree)
        {
            if (chgTree == null)
                return;

            Stack<TreeChangedNode> nodesFromLeafsToRoot =
                GetChangedNodesFromLeafsToRoot(chgTree);

            PruneNodes(nodesFromLeafsToRoot);
        }

        static void PruneNodes(Stack<TreeChangedNode> nodesFromLeafsToRoot)
        {
            while (nodesFromLeafsToRoot.Count > 0)
            {
                TreeChangedNode node = nodesFromLeafsToRoot.Pop();

                if (node.Added)
                    continue;

                // Set before the Normal test, so a checked-out directory whose children were all
                // pruned stops counting as changed.
                if (node.CheckedOut && node.IsDirectory())
                    node.CheckedOut = node.HasChildren;

                if (node.Normal)
                {
                    if (!IsNormalNeeded(node))
                        RemoveNode(node);

                    continue;
                }

                if (node.Deleted)
                {
                    // A deleted node carrying a replaced protection takes it as its own item
                    // protection, and the replaced value is then cleared.
                    if (node.IsReplacedFsProtection)
                    {
                        node.ItemFSProtection = node.ReplacedFsProtection;
                        node.CleanReplacedFsProtection();
                    }

                    if (!IsDeletedNeeded(node))
                        RemoveNode(node);

                    continue;
                }
            }
        }

        static bool IsNormalNeeded(TreeChangedNode chg)
        {
            if (chg.HasChildren)
                return true;

            return !chg.IsDirectory() && chg.CheckedOut;
        }

        /// <summary>
        /// A childless deletion under a deleted parent is dropped, so a deleted subtree collapses
        /// to its topmost deleted directory.
        /// </summary>
        static bool IsDeletedNeeded(TreeChangedNode chg)
        {
            if (chg.HasChildren)
                return true;

            TreeChangedNode parent = chg.Parent;
            return !parent.Deleted;
        }

        /// <summary>
        /// The root has no parent, so it is never removed.
        /// </summary>
        static void RemoveNode(TreeChangedNode chg)
        {
            if (chg.Parent == null)
                return;

            chg.Parent.RemoveChild(chg);
        }

        /// <summary>
        /// Pushing in breadth-first order makes the pops come out deepest level first: pushing
        /// root, A, B, A/x pops A/x, B, A, root.
        /// </summary>
        static Stack<TreeChangedNode> GetChangedNodesFromLeafsToRoot(TreeChangedNode chgTree)
        {
            Stack<TreeChangedNode> nodesStack = new Stack<TreeChangedNode>();
            Queue<TreeChangedNode> nodesQueue = new Queue<TreeChangedNode>();

            nodesQueue.Enqueue(chgTree);

            while (nodesQueue.Count > 0)
            {
                TreeChangedNode node = nodesQueue.Dequeue();

                nodesStack.Push(node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodesQueue.Enqueue(child);
            }

            return nodesStack;
        }
    }
}

/*
 * Turns a deleted node plus a simple-copied node with the same item id into a moved node. Deleted
 * nodes are first indexed by RevInfo.ItemId, and simple-copied nodes are then processed
 * deepest-first. Each resulting directory move is followed by cleaning its unneeded moved children
 * and by matching its contents by path, all through the shared PlasticNodeConverter.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    static class MovedCopiedMatcher
    {
        internal static void MatchCopiedByItemId(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter)
        {
            Dictionary<long, TreeChangedNode> deletedNodesByItemId = GetDeletedNodesByItemId(chgTree);
            // With no deleted nodes nothing can pair, so the copied nodes are not even collected.
            if (deletedNodesByItemId.Count == 0)
                return;

            Stack<TreeChangedNode> simpleCopiedStack = GetSimpleCopiedFromLeafToRoot(chgTree);
            while (simpleCopiedStack.Count > 0)
            {
                TreeChangedNode copiedNode = simpleCopiedStack.Pop();

                // A copied node whose item id has no deleted entry stays a copy.
                if (!deletedNodesByItemId.TryGetValue(
                        copiedNode.RevInfo.ItemId,
                        out TreeChangedNode deletedNode))
                    continue;

                TreeMovedNode mvNode = nodeConverter.ConvertDeletedPlusCopiedToMoved(
                    deletedNode, copiedNode);

                if (mvNode.IsDirectory())
                {
                    UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                        mvNode, nodeConverter);
                    MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                        mvNode, nodeConverter);
                }
            }
        }

        static Dictionary<long, TreeChangedNode> GetDeletedNodesByItemId(
            TreeChangedNode chgTree)
        {
            Dictionary<long, TreeChangedNode> result = new Dictionary<long, TreeChangedNode>();

            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(chgTree);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();

                // Added and simple-copied subtrees are not searched, while the children of a
                // deleted node still are.
                if (node.Added || node.SimpleCopied)
                    continue;

                // Dictionary.Add throws ArgumentException if two deleted non-xlinked nodes share
                // an item id.
                if (node.Deleted && !node.Xlinked)
                    result.Add(node.RevInfo.ItemId, node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodes.Enqueue(child);
            }

            return result;
        }

        static Stack<TreeChangedNode> GetSimpleCopiedFromLeafToRoot(
            TreeChangedNode chgTree)
        {
            Stack<TreeChangedNode> result = new Stack<TreeChangedNode>();

            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(chgTree);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();

                // Deleted subtrees are skipped; the children of a simple-copied node are still
                // visited.
                if (node.Deleted)
                    continue;

                // Pushing in breadth-first order makes Pop return the deepest nodes first.
                if (node.SimpleCopied)
                    result.Push(node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodes.Enqueue(child);
            }

            return result;
        }
    }
}

/*
 * Flattens a tree into a dictionary from each node's ItemId to the node, using a recursive
 * depth-first walk from the root; a null tree yields an empty dictionary.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal static class ItemNodeCacheBuilder
    {
        internal static Dictionary<object, TreeNode> BuildItemsCache(TreeNode tree)
        {
            Dictionary<object, TreeNode> nodes = new Dictionary<object, TreeNode>();
            FillItemsCache(tree, nodes);
            return nodes;
        }

        static void FillItemsCache(TreeNode node, Dictionary<object, TreeNode> cache)
        {
            if (node == null)
                return;

            // A repeated ItemId keeps the node visited last.
            cache[node.ItemId] = node;

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                FillItemsCache(child, cache);
        }
    }
}

/*
 * Builds a lookup from declaration id to tree node by walking the whole tree depth-first, parent
 * before children; null nodes are skipped and a null tree gives an empty dictionary.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal static class ItemNodeCacheBuilder
    {
        internal static Dictionary<object, TreeNode> BuildItemsCache(
            TreeNode tree)
        {
            Dictionary<object, TreeNode> result = new Dictionary<object, TreeNode>();

            FillItemsCache(
                tree,
                result);

            return result;
        }

        static void FillItemsCache(TreeNode node, Dictionary<object, TreeNode> cache)
        {
            if (node == null)
                return;

            // The indexer assignment means a duplicate id keeps the node visited last instead of
            // throwing as Add would.
            cache[node.Declaration.Id] = node;

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                FillItemsCache(child, cache);
            }
        }
    }
}

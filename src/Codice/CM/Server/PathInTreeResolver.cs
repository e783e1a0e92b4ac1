/*
 * Finds an item in a tree by depth-first search and builds its slash-separated path from the names
 * of the nodes leading to it, leaving out the root's name.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    internal class PathInTreeResolver
    {
        private PathInTreeResolver() { }

        /// <summary>
        /// Example: for root &gt; src &gt; a.c where a.c matches, the list is [root, src, a.c] and
        /// the path is "/src/a.c". No match gives an empty string.
        /// </summary>
        internal static string Resolve(long itemId, TreeNode tree)
        {
            List<TreeNode> result = new List<TreeNode>();
            if (!WalkForItem(itemId, tree, result))
                return string.Empty;

            string path = string.Empty;

            // Ignore '/' root node
            for (int i = 1; i < result.Count; i++)
                path = path + Sep + result[i].Name;

            return path;
        }

        /// <summary>
        /// The root itself is never compared with itemId. A matching child counts only if
        /// GetChildByName finds it by name; otherwise that match and its subtree are skipped.
        /// </summary>
        static bool WalkForItem(
            long itemId,
            TreeNode parent,
            List<TreeNode> result)
        {
            if (!parent.HasChildren)
                return false;

            bool bFound = false;

            foreach (TreeNode child in parent.Children)
            {
                if (child.RevInfo != null &&
                    child.RevInfo.ItemId == itemId)
                {
                    if (parent.GetChildByName(child.Name) != null)
                    {
                        result.Add(child);
                        bFound = true;
                        break;
                    }

                    continue;
                }

                if (child.HasChildren)
                    bFound = WalkForItem(itemId, child, result);

                if (bFound)
                    break;
            }

            if (bFound)
                result.Insert(0, parent);

            return bFound;
        }

        const char Sep = '/';
    }
}

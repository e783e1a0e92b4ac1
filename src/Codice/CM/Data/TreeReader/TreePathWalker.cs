/*
 * Finds the node at a slash-separated path inside a TreeNode tree by descending one name at a
 * time, using ordinal comparison that can optionally ignore case. It returns null for a null root,
 * a null or empty path, or any missing component, and returns the root itself for "/".
 */
using System;

using Codice.CM.Common.Tree;

namespace Codice.CM.Data.TreeReader
{
    public class TreePathWalker
    {
        public static TreeNode GetNodeForPath(string cmPath, bool bIgnoreCase, TreeNode root)
        {
            if (root == null ||
                cmPath == null || cmPath == string.Empty)
                return null;

            if (cmPath == "/")
                return root;

            StringComparison comparison = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; 

            // Example: "/a/b" gives ["", "a", "b"] and looks up "a" then "b". Without a leading
            // slash, "a/b" treats "a" as the root part and looks up only "b" below the root.
            string[] pathParts = cmPath.Split('/');
            TreeNode result = root;

            //the first is already checked, it's the "root"
            for (int i = 1; i < pathParts.Length; i++)
            {
                result = FindChildByName(result, comparison, pathParts[i]);

                if (result == null)
                    return null; //not found
            }

            return result;
        }

        static TreeNode FindChildByName(TreeNode parent, StringComparison comparison, string name)
        {
            if (!parent.HasChildren)
                return null;

            foreach (TreeNode node in parent.Children)
            {
                // The scan is linear, and the first child whose name matches wins.
                if (name.Equals(node.Name, comparison))
                    return node;
            }
            return null;
        }
    }
}

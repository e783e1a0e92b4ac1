/*
 * Resolves a slash-separated path from a root node by matching each segment against child names,
 * returning null on the first miss or on null or empty input.
 */
using System;

namespace Codice.CM.Common.Tree
{
    public class TreeWalker
    {
        public static TreeNode GetNodeForPath(string cmPath, TreeNode root)
        {
            if (root == null || cmPath == null || cmPath == String.Empty)
                return null;

            if (cmPath == "/")
                return root;

            string[] nodeSequence = cmPath.Split('/');
            TreeNode node = root;

            // Starts at index 1 because a leading slash leaves an empty first segment: "/a/b"
            // splits into "", "a" and "b".
            for (int i = 1; i < nodeSequence.Length; i++)
            {
                node = node.GetChildByName(nodeSequence[i]);

                if (node == null)
                    return null;
            }

            return node;
        }
    }
}

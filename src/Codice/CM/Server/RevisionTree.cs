/*
 * Finds a node whose revision belongs to a given item and returns it together with its
 * slash-separated path. The search is depth-first over an explicit stack. A map from revision id
 * to parent node lets GetPath rebuild the path once a match is found.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public class RevisionTree
    {
        public string Path;
        public TreeNode Tree;
    }

    public static class RevisionTreeFinder
    {
        public static RevisionTree Find(TreeNode tree,
            long itemId)
        {
            // A null tree, or a root without revision info, yields null.
            if (tree == null || tree.RevInfo == null)
                return null;

            RevisionTree item = new RevisionTree();

            if (tree.RevInfo.ItemId == itemId)
            {
                // A matching root gets the path "/".
                item.Path = "/";
                item.Tree = tree;
                return item;
            }

            if (!tree.HasChildren)
                return null;

            System.Collections.Generic.Dictionary<long, TreeNode>
                parentsCache = new System.Collections.Generic.Dictionary<long, TreeNode>();

            System.Collections.Generic.Stack<TreeNode> stackedNodes =
                new System.Collections.Generic.Stack<TreeNode>();

            stackedNodes.Push(tree);
            // The root maps to null, which ends the parent walk in GetPath.
            parentsCache.Add(tree.RevInfo.Id, null);

            while (stackedNodes.Count > 0)
            {
                TreeNode node = stackedNodes.Pop();

                foreach (TreeNode child in node.Children)
                {
                    // Children without revision info are skipped together with their whole
                    // subtrees.
                    if (child.RevInfo == null)
                        continue;

                    if (child.RevInfo.ItemId == itemId)
                    {
                        parentsCache.Add(child.RevInfo.Id, node);
                        item.Path = GetPath(child, parentsCache);
                        item.Tree = child;

                        return item;
                    }

                    if (child.HasChildren)
                    {
                        stackedNodes.Push(child);
                        // Only nodes with children are recorded, plus the match itself.
                        // Dictionary.Add throws if two recorded nodes share a revision id.
                        parentsCache.Add(child.RevInfo.Id, node);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Prepends parent names until it reaches a null parent or an empty name. Example: root ""
        /// holding "src" holding "a.cs" gives "/a.cs", then "/src/a.cs", and stops at the root.
        /// </summary>
        static string GetPath(TreeNode node,
            System.Collections.Generic.Dictionary<long, TreeNode> parentsCache)
        {
            string path = '/' + node.Name;

            while (node != null)
            {
                node = parentsCache[node.RevInfo.Id];

                if (node == null || string.IsNullOrEmpty(node.Name))
                    return path;

                path = '/' + node.Name + path;
            }

            return path;
        }
    }
}

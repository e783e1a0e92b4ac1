/*
 * Indexes every node of a tree by its ItemId with a breadth-first walk at build time, so later
 * lookups are a single dictionary read. A null tree leaves the index empty, and every lookup then
 * returns null.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class ItemNodeFinder
    {
        Dictionary<object, TreeNode> mNodeByItemId = new Dictionary<object, TreeNode>();

        ItemNodeFinder()
        {
        }

        internal static ItemNodeFinder Build(TreeNode tree)
        {
            ItemNodeFinder result = new ItemNodeFinder();
            result.Initialize(tree);

            return result;
        }

        internal TreeNode FindItemNode(object itemId)
        {
            TreeNode result;

            if (mNodeByItemId.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        void Initialize(TreeNode tree)
        {
            if (tree == null)
                return;

            Queue<TreeNode> nodeQueue = new Queue<TreeNode>();
            nodeQueue.Enqueue(tree);

            while (nodeQueue.Count > 0)
            {
                TreeNode dequeuedNode = nodeQueue.Dequeue();

                // Dictionary.Add throws ArgumentException when two nodes share an ItemId, so
                // building fails on duplicate ids.
                mNodeByItemId.Add(dequeuedNode.ItemId, dequeuedNode);

                if (!dequeuedNode.HasChildren)
                    continue;

                foreach (TreeNode child in dequeuedNode.Children)
                    nodeQueue.Enqueue(child);
            }
        }
    }
}

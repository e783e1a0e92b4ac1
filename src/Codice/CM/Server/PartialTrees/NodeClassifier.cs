/*
 * Indexes a reference tree by revision id so that later nodes can be classified against it. A node
 * whose revision appears in the tree is a reference. Its children are needed only if that
 * directory has an xlink somewhere beneath it. Nodes whose revision the tree lacks count as new
 * and always need their children.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.PartialTrees
{
    class NodeClassifier
    {
        private NodeClassifier()
        {
        }

        internal static NodeClassifier Build(TreeNode parentTree)
        {
            NodeClassifier result = new NodeClassifier();
            result.Initialize(parentTree);

            return result;
        }

        internal bool IsReference(TreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            return mRevisionIds.ContainsKey(node.RevInfo.Id);
        }

        internal bool AreChildrenNeeded(TreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            if (!mRevisionIds.ContainsKey(node.RevInfo.Id))
                return true; // it's a new changed node

            return mXlinkDirectoryRevisionIds.ContainsKey(node.RevInfo.Id);
        }

        /// <summary>
        /// Breadth-first walk. Xlink children are not indexed or descended into, but they mark
        /// their containing directory and its ancestors. Parents are recorded only for nodes with
        /// children, which is all the upward walk needs.
        /// </summary>
        void Initialize(TreeNode parentTree)
        {
            mRevisionIds.Add(parentTree.RevInfo.Id, parentTree);

            var parents = new Dictionary<TreeNode, TreeNode>();

            Queue<TreeNode> pending = new Queue<TreeNode>();
            pending.Enqueue(parentTree);

            while (pending.Count > 0)
            {
                TreeNode currentNode = pending.Dequeue();

                if (!currentNode.HasChildren)
                    continue;

                foreach (TreeNode child in currentNode.Children)
                {
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        AddXlinksParents(currentNode, parents);
                        continue;
                    }

                    mRevisionIds[child.RevInfo.Id] = child;

                    if (!child.HasChildren)
                        continue;

                    parents[child] = currentNode;

                    pending.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Stops at a directory that is already marked, since its ancestors were marked at the same
        /// time. Example: an xlink inside /a/b marks b, then a, then the root, and ends because the
        /// root has no recorded parent.
        /// </summary>
        private void AddXlinksParents(
            TreeNode dirNode,
            Dictionary<TreeNode, TreeNode> parents)
        {
            while (dirNode != null)
            {
                if (mXlinkDirectoryRevisionIds.ContainsKey(dirNode.RevInfo.Id))
                    return;

                mXlinkDirectoryRevisionIds.Add(dirNode.RevInfo.Id, dirNode);

                if (!parents.TryGetValue(dirNode, out dirNode))
                    return;
            }
        }

        Dictionary<long, TreeNode> mRevisionIds = new Dictionary<long, TreeNode>();
        Dictionary<long, TreeNode> mXlinkDirectoryRevisionIds = new Dictionary<long, TreeNode>();
    }
}

/*
 * Resolves revision ids to tree nodes for the merge calculator by indexing the ancestor tree and
 * then the destination tree. The index is built on the first GetTreeNode call and reused
 * afterwards; ids found in neither tree yield null.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class MergeToRevisionTreeProvider : MergeToRevisionMergeCalculator.ITreeRevisionProvider
    {
        TreeNode MergeToRevisionMergeCalculator.ITreeRevisionProvider.GetTreeNode(long revId)
        {
            if (mIndexByRev == null)
                mIndexByRev = BuildIndex(mAncestorTree, mDstTree);

            TreeNode result;
            if (mIndexByRev.TryGetValue(revId, out result))
                return result;

            return null;
        }

        public MergeToRevisionTreeProvider(
            TreeNode ancestorTree,
            TreeNode dstTree)
        {
            mAncestorTree = ancestorTree;
            mDstTree = dstTree;
        }

        static Dictionary<long, TreeNode> BuildIndex(
            TreeNode ancestorTree, TreeNode dstTree)
        {
            Dictionary<long, TreeNode> result =
                new Dictionary<long, TreeNode>();

            IndexTree(ancestorTree, result);
            IndexTree(dstTree, result);

            return result;
        }

        static void IndexTree(TreeNode tree, Dictionary<long, TreeNode> index)
        {
            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
            pendingNodes.Enqueue(tree);

            while (pendingNodes.Count > 0)
            {
                TreeNode currentTreeNode = pendingNodes.Dequeue();

                // A node without revision info is skipped together with its whole subtree.
                if (currentTreeNode.RevInfo == null)
                    continue;

                // The first node seen for a revision id is kept and its subtree is not walked
                // again, so ancestor nodes win over destination nodes with the same id.
                if (index.ContainsKey(currentTreeNode.RevInfo.Id))
                    continue;

                index[currentTreeNode.RevInfo.Id] = currentTreeNode;

                if (!currentTreeNode.HasChildren)
                    continue;

                foreach (TreeNode childNode in currentTreeNode.Children)
                {
                    pendingNodes.Enqueue(childNode);
                }
            }
        }

        Dictionary<long, TreeNode> mIndexByRev;

        readonly TreeNode mAncestorTree;
        readonly TreeNode mDstTree;
    }
}

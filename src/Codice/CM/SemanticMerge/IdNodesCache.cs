/*
 * Indexes a list of nodes by declaration Id for lookup and lets callers remove nodes, so HasNodes
 * and GetNodes report only what is left.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    class IdNodesCache
    {
        Dictionary<long, TreeNode> mIdNodes;

        internal IdNodesCache(IList<TreeNode> nodesList)
        {
            mIdNodes = BuildIdNodesCache(nodesList);
        }

        internal bool HasNodes()
        {
            return mIdNodes.Count > 0;
        }

        internal TreeNode GetSameIdNode(long id)
        {
            TreeNode result;

            if (mIdNodes.TryGetValue(id, out result))
               return result;

            return null;
        }

        /// <summary>
        /// Returns a copy, so callers may call Remove while iterating it.
        /// </summary>
        internal IList<TreeNode> GetNodes()
        {
            return new List<TreeNode>(mIdNodes.Values);
        }

        internal void Remove(TreeNode node)
        {
            // Removes whatever entry holds this node's Id, even if it is a different node object.
            mIdNodes.Remove(node.Declaration.Id);
        }

        Dictionary<long, TreeNode> BuildIdNodesCache(
            IList<TreeNode> nodesList)
        {
            Dictionary<long, TreeNode> result = new Dictionary<long, TreeNode>();

            if ((nodesList == null) || (nodesList.Count == 0))
                return result;

            // Null entries are skipped; two nodes with the same Id make Dictionary.Add throw
            // ArgumentException.
            foreach (TreeNode node in nodesList)
            {
                if (node == null)
                    continue;

                result.Add(node.Declaration.Id, node);
            }

            return result;
        }
    }
}

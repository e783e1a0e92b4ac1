/*
 * Groups nodes by declaration identifier so that matching steps can fetch every node sharing a
 * name and remove nodes once they are matched. A name key exists only while its list is non-empty,
 * so HasNodes and GetNodes reflect only the nodes that remain.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class NameNodesCache
    {
        internal NameNodesCache(
            IList<TreeNode> nodesList)
        {
            mNameNodes = BuildNameNodesCache(nodesList);
        }

        internal bool HasNodes()
        {
            return mNameNodes.Count > 0;
        }

        internal List<TreeNode> GetSameNameNodes(string name)
        {
            // A null name returns null here rather than reaching the dictionary, which rejects
            // null keys.
            if (name == null)
                return null;

            List<TreeNode> sameNameNodes;
            // The live list is returned, so callers must not remove from it while enumerating,
            // because Remove alters it.
            if (mNameNodes.TryGetValue(name, out sameNameNodes))
                return sameNameNodes;

            return null;
        }

        internal List<TreeNode> GetNodes()
        {
            // Flattens the groups into a new list, grouped by name in dictionary order.
            List<TreeNode> result = new List<TreeNode>();

            foreach(List<TreeNode> nodes in mNameNodes.Values)
            {
                result.AddRange(nodes);
            }
            return result;
        }

        internal void Remove(TreeNode node)
        {
            List<TreeNode> sameNameNodes;
            if (!mNameNodes.TryGetValue(node.Declaration.Identifier, out sameNameNodes))
                return;

            sameNameNodes.Remove(node);

            // Dropping emptied keys makes HasNodes return false once every node has been removed.
            if (sameNameNodes.Count != 0)
                return;

            mNameNodes.Remove(node.Declaration.Identifier);
        }

        Dictionary<string, List<Codice.Tree.TreeNode>> BuildNameNodesCache(
            IList<TreeNode> nodesList)
        {
            Dictionary<string, List<TreeNode>> result =
                new Dictionary<string, List<TreeNode>>();

            if (nodesList == null || nodesList.Count == 0)
                return result;

            foreach(TreeNode node in nodesList)
            {
                List<TreeNode> nodes;
                // Nodes with the same identifier share one list in input order. For example, two
                // nodes with identifier Run give a single Run key holding both.
                if (result.TryGetValue(node.Declaration.Identifier, out nodes))
                {
                    nodes.Add(node);
                    continue;
                }

                nodes = new List<TreeNode>();
                nodes.Add(node);
                result.Add(node.Declaration.Identifier, nodes);
            }

            return result;
        }

        Dictionary<string, List<TreeNode>> mNameNodes;
    }
}

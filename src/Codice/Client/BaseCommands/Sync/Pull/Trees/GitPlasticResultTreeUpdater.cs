/*
 * Copies revision info and protection from a check-in result tree onto the tree generated for that
 * check-in. It walks the result tree breadth-first and pairs each result child with the generated
 * child of the same name. It throws when a result node other than an xlink has no generated
 * counterpart, and xlink nodes in the result are skipped rather than copied.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class GitPlasticResultTreeUpdater
    {
        internal static void UpdateTreeWithCiResult(
            TreeNode generatedTree, TreeNode ciResultTree)
        {
            // A null result tree leaves the generated tree untouched.
            if (ciResultTree == null)
                return;

            Queue<NodeMatch> queue = new Queue<NodeMatch>();
            queue.Enqueue(new NodeMatch(generatedTree, ciResultTree));

            while (queue.Count > 0)
            {
                NodeMatch match = queue.Dequeue();

                UpdateGeneratedNode(match);

                if (!match.CiResultNode.HasChildren)
                    continue;

                foreach (TreeNode ciChild in match.CiResultNode.Children)
                {
                    // The generated child may be null; UpdateGeneratedNode turns that into an
                    // error naming the item and its changeset.
                    queue.Enqueue(new NodeMatch(
                        match.GeneratedNode.GetChildByName(ciChild.Name),
                        ciChild));
                }
            }
        }

        private static void UpdateGeneratedNode(NodeMatch match)
        {
            if (XlinkTreeNode.IsXlinkNode(match.CiResultNode))
                return;

            if (match.GeneratedNode == null)
                throw new Exception(string.Format(
                   "Could not locate item {0} in changeset {1} tree",
                    match.CiResultNode.ItemId, match.CiResultNode.RevInfo.Changeset));

            match.GeneratedNode.RevInfo = match.CiResultNode.RevInfo;
            match.GeneratedNode.ItemFSProtection = match.CiResultNode.ItemFSProtection;
        }

        private class NodeMatch
        {
            internal readonly TreeNode GeneratedNode;
            internal readonly TreeNode CiResultNode;

            internal NodeMatch(TreeNode generatedNode, TreeNode ciResultNode)
            {
                GeneratedNode = generatedNode;
                CiResultNode = ciResultNode;
            }
        }
    }
}

/*
 * Attaches each child of a source node to a target changed node through AddChildWithoutChecks, so
 * duplicates are not checked. Children that are not changed nodes go through the method as seen on
 * the base TreeNode type.
 */
using System;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Tree
{
    public static class NodeChildrenCopier
    {
        public static void CopyChildren(
            TreeNode sourceNode,
            TreeChangedNode targetNode)
        {
            if (!sourceNode.HasChildren)
                return;

            // Only an empty target is accepted; otherwise NotSupportedException is thrown.
            if (targetNode.HasChildren)
                throw new NotSupportedException("The target node cannot have any children");

            foreach (TreeNode child in sourceNode.Children)
            {
                TreeChangedNode changedNode = child as TreeChangedNode;

                if (changedNode == null)
                {
                    ((TreeNode)targetNode).AddChildWithoutChecks(child);
                    continue;
                }

                targetNode.AddChildWithoutChecks(changedNode);
            }
        }
    }
}

/*
 * Checks the node triples used when removing check-in changes. The check-in node must exist, and
 * the workspace node may be missing only when the check-in node is flagged as a transformed
 * missing parent. The result node must be null. Failures throw argument exceptions whose messages
 * give the first available node's path, prefixed 'wk:' or 'ci:', and its item id.
 */
using System;

using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.Changes
{
    internal static class ChangesRemoverChecker
    {
        internal static void CheckNotNullChangedNodes(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            // A missing check-in node is reported under its own parameter name, even though the
            // message may describe the workspace node.
            if (ciChangedNode == null)
                throw BuildMissingNodeException(
                    CiNodeParamName, wkChangedNode, ciChangedNode, ciResultNode);

            if (wkChangedNode != null)
                return;

            // A null workspace node is accepted only when the check-in data is a
            // ClientCheckinItemData with its missing-parent flag set; any other data type counts
            // as not flagged.
            if (IsMissingParentNode(ciChangedNode))
                return;

            throw BuildMissingNodeException(
                WkNodeParamName, wkChangedNode, ciChangedNode, ciResultNode);
        }

        internal static void CheckNullResultNode(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (ciResultNode == null)
                return;

            throw new ArgumentException(
                string.Format(
                    "The result node '{0}' (ItemId:{1}) must be null",
                    GetCmPath(wkChangedNode, ciChangedNode, ciResultNode),
                    GetItemId(wkChangedNode, ciChangedNode, ciResultNode)),
                ResultNodeParamName);
        }

        static bool IsMissingParentNode(TreeChangedNode node)
        {
            ClientCheckinItemData ciNodeData =
                node.CheckinData as ClientCheckinItemData;

            if (ciNodeData == null)
                return false;

            return ciNodeData.bIsTrasnsformedMissingParent;
        }

        /// <summary>
        /// The result node is never used for the path, so when both changed nodes are null the
        /// message shows an empty path.
        /// </summary>
        static string GetCmPath(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (wkChangedNode != null)
                return WkNodePrefix + wkChangedNode.GetCmPath();

            if (ciChangedNode == null)
                return string.Empty;

            return CiNodePrefix + ciChangedNode.GetCmPath();
        }

        /// <summary>
        /// Prefers the workspace node, then the check-in node, then the result node, and returns an
        /// empty string when all three are null.
        /// </summary>
        static object GetItemId(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            if (wkChangedNode != null)
                return wkChangedNode.ItemId;

            if (ciChangedNode != null)
                return ciChangedNode.ItemId;

            if (ciResultNode == null)
                return string.Empty;

            return ciResultNode.ItemId;
        }

        static Exception BuildMissingNodeException(
            string nodeType,
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode)
        {
            // In this ArgumentNullException constructor the parameter name comes first and the
            // message second.
            return new ArgumentNullException(
                    nodeType,
                    string.Format(
                        "The changed node '{0}' (ItemId:{1}) cannot be null",
                        GetCmPath(wkChangedNode, ciChangedNode, ciResultNode),
                        GetItemId(wkChangedNode, ciChangedNode, ciResultNode)));
        }

        const string CiNodeParamName = "ciChangedNode";
        const string WkNodeParamName = "wkChangedNode";
        const string ResultNodeParamName = "resultNode";
        const string WkNodePrefix = "wk:";
        const string CiNodePrefix = "ci:";
    }
}

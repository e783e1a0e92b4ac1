/*
 * Converts between a single changed node and a pair of linked move nodes.
 * ConvertMovedToNormalChangedNode rebuilds a move destination as a Normal changed node.
 * CreateMovedNodesFromChangedNode splits a changed node into source and destination halves that
 * reference each other. Both carry over checkout state, check-in data and file-system protection,
 * and move the children across through NodeChildrenCopier.
 */
using System;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Tree
{
    public static class TreeMovedNodeConverter
    {
        public static TreeChangedNode ConvertMovedToNormalChangedNode(
            TreeMovedNode moved)
        {
            if (!moved.MovedDst)
                throw new NotSupportedException(
                    "The node must be the move destination.");

            TreeChangedNode converted = 
                new TreeChangedNode(moved.Name, moved.RevInfo, TreeNodeStatus.Normal);

            // A replaced destination becomes Copied and keeps its replaced revision; otherwise the
            // result stays Normal.
            if (moved.Replaced)
            {
                converted.Status = TreeNodeStatus.Copied;
                converted.SetAsReplaced(moved.ReplacedRevInfo);
            }
            
            converted.ItemFSProtection = moved.ItemFSProtection;
            converted.SetAsReplacedFsProtection(moved.ReplacedFsProtection);

            converted.CheckedOut = moved.CheckedOut;
            converted.CheckinData = moved.CheckinData;

            NodeChildrenCopier.CopyChildren(moved, converted);

            return converted;
        }

        public static void CreateMovedNodesFromChangedNode(
            TreeChangedNode node,
            out TreeMovedNode src,
            out TreeMovedNode dst)
        {
            CreateMovedNodesFromChangedNode(
                node, node.Name, out src, out dst);
        }

        /// <summary>
        /// src keeps the original name and dst takes dstName, and both start from node.RevInfo. The
        /// overload without dstName passes node.Name.
        /// </summary>
        public static void CreateMovedNodesFromChangedNode(
            TreeChangedNode node,
            string dstName,
            out TreeMovedNode src,
            out TreeMovedNode dst)
        {
            src = new TreeMovedNode(
                node.Name,
                node.RevInfo,
                TreeNodeStatus.MovedSrc);

            dst = new TreeMovedNode(
                dstName,
                node.RevInfo,
                TreeNodeStatus.MovedDst);

            src.SetMoveReference(dst);
            dst.SetMoveReference(src);

            dst.CheckedOut = node.CheckedOut;
            dst.CheckinData = node.CheckinData;
            dst.ItemFSProtection = node.ItemFSProtection;
            dst.SetAsReplacedFsProtection(node.ReplacedFsProtection);

            // For a replaced node, the source takes ReplacedRevInfo, while the destination keeps
            // RevInfo and is marked replaced with ReplacedRevInfo.
            if (node.Replaced)
            {
                dst.SetAsReplaced(node.ReplacedRevInfo);
                src.UpdateRevisionInfo(node.ReplacedRevInfo);
            }

            NodeChildrenCopier.CopyChildren(node, dst);
        }
    }
}

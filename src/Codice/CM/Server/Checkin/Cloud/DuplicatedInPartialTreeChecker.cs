/*
 * Detects items that appear twice in a checkin's partial tree and reports both locations.
 * IsDuplicatedCheckNeeded scans the changed tree for structure-creating changes.
 * CheckDuplicatedInPartialTree then walks the partial tree breadth-first, sending each node to the
 * check for its kind and recording every node's parent. The key maps are shared across the whole
 * walk, so the first node seen under a key is kept. Any later node with that key throws
 * CmItemLoadedTwiceOnTreeException with both paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin.Cloud
{
    public static class DuplicatedInPartialTreeChecker
    {
        public static bool IsDuplicatedCheckNeeded(TreeChangedNode changedTree)
        {
            // A null or childless changed tree needs no check, and the root itself is never
            // tested, only its descendants.
            if (changedTree == null || !changedTree.HasChildren)
                return false;

            Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();
            queue.Enqueue(changedTree);

            while (queue.Count > 0)
            {
                TreeChangedNode node = queue.Dequeue();

                foreach (TreeChangedNode child in node.Children)
                {
                    // The scan stops at the first added, copied or moved-destination node, because
                    // one is enough to require the check.
                    if (IsNewStructureNode(child))
                        return true;

                    if (child.HasChildren)
                        queue.Enqueue(child);
                }
            }

            return false;
        }

        public static void CheckDuplicatedInPartialTree(Codice.CM.Common.Tree.TreeNode partialTree)
        {
            if (partialTree == null || !partialTree.HasChildren)
                return;

            // Normal nodes are keyed by item id, reference and normal nodes by revision id, and
            // xlink nodes by their Xlink GUID.
            Dictionary<long, Codice.CM.Common.Tree.TreeNode> normalNodeByItemId =
                new Dictionary<long, Codice.CM.Common.Tree.TreeNode>();

            Dictionary<long, Codice.CM.Common.Tree.TreeNode> nodeByRevisionId =
                new Dictionary<long, Codice.CM.Common.Tree.TreeNode>();

            Dictionary<Guid, XlinkTreeNode> xlinkNodeByXlinkGuid =
                new Dictionary<Guid, XlinkTreeNode>();

            // This map is keyed by object identity whatever equality TreeNode defines, so distinct
            // node objects never share an entry.
            Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode> parentByNode =
                new Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode>(
                    ReferenceEqualityComparer.Comparer);

            Queue<Codice.CM.Common.Tree.TreeNode> queue = new Queue<Codice.CM.Common.Tree.TreeNode>();
            queue.Enqueue(partialTree);

            while (queue.Count > 0)
            {
                Codice.CM.Common.Tree.TreeNode node = queue.Dequeue();

                CheckDuplicatedNode(node,
                    normalNodeByItemId,
                    nodeByRevisionId,
                    xlinkNodeByXlinkGuid,
                    parentByNode);

                if (!node.HasChildren)
                    continue;

                foreach (Codice.CM.Common.Tree.TreeNode child in node.Children)
                {
                    // A child's parent is recorded when the parent is dequeued, before the child
                    // is checked, so a duplicate's full path can be built when the exception is
                    // thrown.
                    parentByNode.Add(child, node);
                    queue.Enqueue(child);
                }
            }
        }

        static void CheckDuplicatedNode(Codice.CM.Common.Tree.TreeNode node,
            Dictionary<long, Codice.CM.Common.Tree.TreeNode> normalnormalNodeByItemId,
            Dictionary<long, Codice.CM.Common.Tree.TreeNode> nodeByRevisionId,
            Dictionary<Guid, XlinkTreeNode> xlinkNodeByXlinkGuid,
            Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode> parentByNode)
        {
            // Reference nodes are checked by revision id alone, in the same map normal nodes use,
            // so a reference node and a normal node for one revision also count as duplicates.
            if (ReferenceTreeNode.IsReference(node))
            {
                CheckDuplicatedReferenceNode((ReferenceTreeNode)node,
                    nodeByRevisionId, parentByNode);
                return;
            }

            if (XlinkTreeNode.IsXlinkNode(node))
            {
                CheckDuplicatedXlinkNode((XlinkTreeNode)node,
                    xlinkNodeByXlinkGuid, parentByNode);
                return;
            }

            CheckDuplicatedNormalNode(node,
                normalnormalNodeByItemId,
                nodeByRevisionId,
                parentByNode);
        }

        static void CheckDuplicatedReferenceNode(
            ReferenceTreeNode node,
            Dictionary<long, Codice.CM.Common.Tree.TreeNode> nodeByRevisionId,
            Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode> parentByNode)
        {
            Codice.CM.Common.Tree.TreeNode duplicatedNode;

            if (!nodeByRevisionId.TryGetValue(node.RevId, out duplicatedNode))
            {
                nodeByRevisionId.Add(node.RevId, node);
                return;
            }

            // The first argument names the duplicate: a revision label here, and the xlink GUID or
            // the item id in the other checks.
            throw new CmItemLoadedTwiceOnTreeException(
                "'revision:" + node.RevId + "'",
                GetNodePath(duplicatedNode, parentByNode),
                GetNodePath(node, parentByNode));
        }

        static void CheckDuplicatedXlinkNode(
            XlinkTreeNode node,
            Dictionary<Guid, XlinkTreeNode> xlinkNodeByXlinkGuid,
            Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode> parentByNode)
        {
            XlinkTreeNode duplicatedXlinkNode;

            // Two xlink nodes with the same Xlink.GUID collide even when their names or places
            // differ.
            if (!xlinkNodeByXlinkGuid.TryGetValue(node.Xlink.GUID, out duplicatedXlinkNode))
            {
                xlinkNodeByXlinkGuid.Add(node.Xlink.GUID, node);
                return;
            }

            throw new CmItemLoadedTwiceOnTreeException(
                node.Xlink.GUID,
                GetNodePath(duplicatedXlinkNode, parentByNode),
                GetNodePath(node, parentByNode));
        }

        static void CheckDuplicatedNormalNode(
            Codice.CM.Common.Tree.TreeNode node,
            Dictionary<long, Codice.CM.Common.Tree.TreeNode> normalNodeByItemId,
            Dictionary<long, Codice.CM.Common.Tree.TreeNode> nodeByRevisionId,
            Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode> parentByNode)
        {
            Codice.CM.Common.Tree.TreeNode duplicatedNode;

            // The item-id check comes first, so two revisions of the same item collide here even
            // when their revision ids differ.
            if (normalNodeByItemId.TryGetValue(node.RevInfo.ItemId, out duplicatedNode))
            {
                throw new CmItemLoadedTwiceOnTreeException(
                    node.RevInfo.ItemId,
                    GetNodePath(duplicatedNode, parentByNode),
                    GetNodePath(node, parentByNode));
            }

            normalNodeByItemId.Add(node.RevInfo.ItemId, node);

            if (!nodeByRevisionId.TryGetValue(node.RevInfo.Id, out duplicatedNode))
            {
                nodeByRevisionId.Add(node.RevInfo.Id, node);
                return;
            }

            throw new CmItemLoadedTwiceOnTreeException(
                "'revision:" + node.RevInfo.Id + "'",
                GetNodePath(duplicatedNode, parentByNode),
                GetNodePath(node, parentByNode));
        }

        static string GetNodePath(
            Codice.CM.Common.Tree.TreeNode node,
            Dictionary<Codice.CM.Common.Tree.TreeNode, Codice.CM.Common.Tree.TreeNode> parentByNode)
        {
            // Walks up through parentByNode until it reaches a node with no recorded parent, which
            // is the root. Example: a.c under src under a root named empty gives "a.c", then
            // "src/a.c", then "/src/a.c".
            string nodePath = node.Name;

            while (parentByNode.TryGetValue(node, out node))
            {
                nodePath = node.Name + '/' + nodePath;
            }

            return nodePath;
        }

        static bool IsNewStructureNode(TreeChangedNode chgNode)
        {
            return chgNode.Added || chgNode.Copied || chgNode.MovedDst;
        }

        /// <summary>
        /// Identity comparer for parentByNode; RuntimeHelpers.GetHashCode ignores any GetHashCode
        /// override, which keeps hashing consistent with ReferenceEquals.
        /// </summary>
        class ReferenceEqualityComparer : IEqualityComparer<Codice.CM.Common.Tree.TreeNode>
        {
            bool IEqualityComparer<Codice.CM.Common.Tree.TreeNode>.Equals(Codice.CM.Common.Tree.TreeNode x, Codice.CM.Common.Tree.TreeNode y)
            {
                return object.ReferenceEquals(x, y);
            }

            int IEqualityComparer<Codice.CM.Common.Tree.TreeNode>.GetHashCode(Codice.CM.Common.Tree.TreeNode obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }

            internal static readonly ReferenceEqualityComparer Comparer =
                new ReferenceEqualityComparer();
        }
    }
}

/*
 * Builds, from a tree of changed nodes, the lookup collections that the revision merge calculator
 * queries through IChangedChecker: which item ids count as changed, which were copied, and which
 * deleted items carry a revision. Build walks the tree breadth-first once and hands the filled
 * collections to the private constructor, so the checker only reads them afterwards. Deleted nodes
 * and move sources are recorded, but their subtrees are not visited.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    public class MergeToChangedChecker : MergeToRevisionMergeCalculator.IChangedChecker
    {
        bool MergeToRevisionMergeCalculator.IChangedChecker.IsItemChanged(object itemId)
        {
            return mChangedItems.Contains(itemId);
        }

        bool MergeToRevisionMergeCalculator.IChangedChecker.IsItemCopied(object itemId)
        {
            return mCopiedItems.Contains(itemId);
        }

        bool MergeToRevisionMergeCalculator.IChangedChecker.TryGetDeletedRevision(
            object itemId, out RevisionInfo delRevInfo)
        {
            return mDeletedRevInfoByItemId.TryGetValue(itemId, out delRevInfo);
        }

        /// <summary>
        /// Private, so Build is the only way to get an instance; the collections are stored as
        /// passed in.
        /// </summary>
        MergeToChangedChecker(
            HashSet<object> changedItems,
            HashSet<object> copiedItems,
            Dictionary<object, RevisionInfo> deletedRevInfoByItemId)
        {
            mChangedItems = changedItems;
            mCopiedItems = copiedItems;
            mDeletedRevInfoByItemId = deletedRevInfoByItemId;
        }

        public static MergeToChangedChecker Build(TreeChangedNode chgTree)
        {
            HashSet<object> changedItems = new HashSet<object>();
            HashSet<object> copiedItems = new HashSet<object>();
            Dictionary<object, RevisionInfo> deletedRevInfoByItemId = new Dictionary<object, RevisionInfo>();

            FindChangedAndCopiedItems(chgTree,
                changedItems, copiedItems, deletedRevInfoByItemId);

            return new MergeToChangedChecker(
                changedItems, copiedItems, deletedRevInfoByItemId);
        }

        static void FindChangedAndCopiedItems(
            TreeChangedNode chgTree,
            HashSet<object> changedItems,
            HashSet<object> copiedItems,
            Dictionary<object, RevisionInfo> deletedRevInfoByItemId)
        {
            Queue<TreeChangedNode> pendingNodes = new Queue<TreeChangedNode>();
            pendingNodes.Enqueue(chgTree);

            while (pendingNodes.Count > 0)
            {
                TreeChangedNode currentTreeNode = pendingNodes.Dequeue();

                // Every visited node counts as changed unless IsStructureChange says its change
                // lies only below it.
                if (!IsStructureChange(currentTreeNode))
                    changedItems.Add(currentTreeNode.ItemId);

                if (currentTreeNode.Copied)
                    copiedItems.Add(currentTreeNode.ItemId);

                // The indexer overwrites, so if an item id appears on several deleted nodes, the
                // last one visited in breadth-first order wins.
                if (currentTreeNode.Deleted && currentTreeNode.RevInfo != null)
                    deletedRevInfoByItemId[currentTreeNode.ItemId] = currentTreeNode.RevInfo;

                // Children of deleted nodes and of move sources are not queued, so items below
                // them get no entries from their own nodes.
                if (currentTreeNode.Deleted)
                    continue;

                if (currentTreeNode.MovedSrc)
                    continue;

                if (!currentTreeNode.HasChildren)
                    continue;

                foreach (TreeChangedNode childNode in currentTreeNode.Children)
                {
                    pendingNodes.Enqueue(childNode);
                }
            }
        }

        /// <summary>
        /// True for a directory with Normal status whose own data is unchanged, meaning only its
        /// descendants changed; a non-Normal status or a node without children is never structural.
        /// A checked-out directory is structural unless its checkin data exists with a protection
        /// other than -1 that differs from the node's, e.g. node 5 against checkin 7 makes it a
        /// real change.
        /// </summary>
        static bool IsStructureChange(TreeChangedNode chgNode)
        {
            if (!chgNode.Status.Equals(Common.Tree.TreeNodeStatus.Normal))
                return false;

            if (!chgNode.HasChildren)
                return false;

            if (!chgNode.CheckedOut)
                return true;

            if (chgNode.CheckinData == null || chgNode.CheckinData.ItemFSProtection == -1)
                return true;

            return chgNode.ItemFSProtection == chgNode.CheckinData.ItemFSProtection;
        }

        readonly HashSet<object> mChangedItems;
        readonly HashSet<object> mCopiedItems;
        readonly Dictionary<object, RevisionInfo> mDeletedRevInfoByItemId;
    }
}

/*
 * Tracks which Plastic item ids have already been placed in the result, so the matchers avoid
 * loading or copying the same item twice. Items are keyed by ItemId alone, so different revisions
 * of one item count as the same item. A null revision info is ignored both on add and on lookup.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class PlasticLoadedItemsChecker
    {
        public bool IsItemAlreadyLoaded(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            return mLoadedItemIds.ContainsKey(revInfo.ItemId);
        }

        internal void AddLoadedItem(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return;

            // Dictionary.Add throws ArgumentException when the item id is already recorded, so an
            // item must not be added twice.
            mLoadedItemIds.Add(revInfo.ItemId, null);
        }

        internal void AddLoadedSubtreeItems(TreeNode plasticSubTree)
        {
            if (plasticSubTree == null)
                return;

            // A node with no children is recorded on its own, without setting up the queue.
            if (!plasticSubTree.HasChildren)
            {
                AddLoadedItem(plasticSubTree.RevInfo);
                return;
            }

            // Breadth-first walk that records the root and every descendant, directories and files
            // alike.
            Queue<TreeNode> pendingFoldersTreeQueue = new Queue<TreeNode>();
            pendingFoldersTreeQueue.Enqueue(plasticSubTree);

            while (pendingFoldersTreeQueue.Count > 0)
            {
                TreeNode folderTree = pendingFoldersTreeQueue.Dequeue();

                AddLoadedItem(folderTree.RevInfo);

                if (!folderTree.HasChildren)
                    continue;

                foreach (TreeNode child in folderTree.Children)
                {
                    pendingFoldersTreeQueue.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Only the keys are used; the dictionary serves as a set of item ids.
        /// </summary>
        readonly Dictionary<long, object> mLoadedItemIds = new Dictionary<long, object>();
    }
}

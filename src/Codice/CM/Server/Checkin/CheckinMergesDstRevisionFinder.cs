using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    // Checkin merges must use the item revision in the destination changeset (resulting tree).
    // The merge tracking system, for instance, and every product extension that queries the merge
    // information needs to know which revision the merge was registered against in order to build
    // its internal data structures. That's why we must come up with a mechanism to fetch the
    // destination revision.
    // 
    // This implementation first tries to find the resulting revision in the "new revisions" list.
    // This list will contain all the revisions that were added or modified by the checkin, so this
    // will work for the great majority of cases. If a revision is not in this list, but it is a
    // change type that leaves the source item untouched (copy or add changes), the destination
    // revision will be the same as the source one. Finally, it will try to find the resulting
    // revision in the resulting tree. If none of these is true, this is regarded as an error. For
    // instance, if we merge a selection but we don't merge the whole changeset, some items will not
    // be changed by the checkin, so we will not find in the revisions list. However, given that
    // they were not copied or added, we will find the revision on theResultTree.
    internal class CheckinMergesDstRevisionFinder
    {
        internal CheckinMergesDstRevisionFinder(
            IList<RevisionInfo> newRevisions,
            TreeNode resultTree)
        {
            mNewRevisions = newRevisions;
            mResultTree = resultTree;
        }

        internal bool TryGetDestinationRevisionId(MergeChange mergeChg, out long dstRevId)
        {
            // Starts at -1, the value left for deletes and xlink changes.
            dstRevId = FILE_HAS_NOT_CHANGED;

            if (mergeChg.Type == MergeChangeType.Deleted)
            {
                // Merges that delete items on their destination, don't really need the dest rev.
                // To not over-complicate this first implementation we'll leave it as -1.
                return true;
            }

            // Xlink changes are accepted with no destination revision.
            if (IsXlinkMergeChange(mergeChg))
            {
                return true;
            }

            // Past the xlink check the item is assumed to be a long id; other item types throw
            // here.
            long itemId = (long)mergeChg.Item;

            // Caches are built lazily on first need, so merges made only of deletes never build
            // them.
            if (mNewRevsCache == null)
            {
                BuildNewRevisionsCache();
            }

            RevisionInfo revInfo;
            if (mNewRevsCache.TryGetValue(itemId, out revInfo))
            {
                dstRevId = revInfo.Id;
                return true;
            }

            // We are handling a changed item with a merge type that leaves the source untouched
            // (copy or add), we can assume the dest revision == src revision.
            if (IsMergeTypeLeavingSource(mergeChg.Type))
            {
                dstRevId = mergeChg.SourceRevisionId;
                return true;
            }

            // The tree walk is the costliest lookup and is done last and once.
            if (mResultTreeRevsCache == null)
            {
                BuildResultTreeCache();
            }

            if (mResultTreeRevsCache.TryGetValue(itemId, out revInfo))
            {
                dstRevId = revInfo.Id;
                return true;
            }

            mLogCI.ErrorFormat(
                "No revision has been found on the result tree for the merge change: " +
                "item:{0} srcrev:{1} type:{2}",
                mergeChg.Item, mergeChg.SourceRevisionId, mergeChg.Type);

            return false;
        }

        bool IsMergeTypeLeavingSource(MergeChangeType mergeType)
        {
            switch (mergeType)
            {
                case MergeChangeType.Copied:
                case MergeChangeType.Added:
                return true;
            }

            return false;
        }

        bool IsXlinkMergeChange(MergeChange mergeChg)
        {
            // An xlink change is one with source revision -1 and a Guid item.
            if (mergeChg.SourceRevisionId != FIXED_ITEM_SOURCE_REV_ID)
            {
                return false;
            }

            return (mergeChg.Item is Guid);
        }

        void BuildNewRevisionsCache()
        {
            mNewRevsCache = new Dictionary<long, RevisionInfo>();

            foreach (RevisionInfo revInfo in mNewRevisions)
            {
                // When several new revisions share an item id, the last one wins.
                mNewRevsCache[revInfo.ItemId] = revInfo;
            }
        }

        void BuildResultTreeCache()
        {
            mResultTreeRevsCache = BuildRevisionsCache(mResultTree);
        }

        Dictionary<long, RevisionInfo> BuildRevisionsCache(TreeNode tree)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();

            if (tree == null)
            {
                return result;
            }

            // Breadth-first walk of the whole result tree; a later node with the same item id
            // overwrites an earlier one.
            Queue<TreeNode> pending = new Queue<TreeNode>();
            pending.Enqueue(tree);

            while (pending.Count > 0)
            {
                TreeNode crtNode = pending.Dequeue();

                if (crtNode.RevInfo != null)
                {
                    result[crtNode.RevInfo.ItemId] = crtNode.RevInfo;
                }

                if (!crtNode.HasChildren)
                {
                    continue;
                }

                foreach (TreeNode child in crtNode.Children)
                {
                    pending.Enqueue(child);
                }
            }

            return result;
        }

        IList<RevisionInfo> mNewRevisions;
        TreeNode mResultTree;

        Dictionary<long, RevisionInfo> mNewRevsCache;
        Dictionary<long, RevisionInfo> mResultTreeRevsCache;

        const long FILE_HAS_NOT_CHANGED = -1;
        const long FIXED_ITEM_SOURCE_REV_ID = -1;

        static readonly ILog mLogCI = LogManager.GetLogger("Checkin");
    }
}

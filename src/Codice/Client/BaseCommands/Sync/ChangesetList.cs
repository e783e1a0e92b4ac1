using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    /// <remarks>
    /// It handles the sorting of the changesets based on the next rules:
    ///   - Take into account the dependencies between changesets (parent, merge)
    ///   - Sorts the changesets in order to optimize the number of subsequent
    /// calls to NextChangeset, keeping original order as much as possible.
    ///   - If a changeset has no merges or its the dst of a merge link it can be processed:
    /// a subsequent call to NextChangeset will return it, but only if its parent has already been processed.
    /// </remarks>
    public class ChangesetList
    {
        public ChangesetList(
            IList<ChangesetInfo> changesets,
            IList<MergeLink> merges)
        {
            // The merge cache has to exist before sorting, since dependency checks read it; the
            // changeset cache marks which ids belong to this list.
            BuildMergesCache(merges);
            BuildChangesetsCache(changesets);

            // Sorting runs once here, so a dependency cycle or an unsatisfiable merge source makes
            // the constructor throw.
            SortChangesets(changesets);
        }

        public ChangesetInfo NextChangeset()
        {
            // No bounds check: callers must test HasMoreChangeset first, or this throws once the
            // list is exhausted.
            return mSortedChangesets[mIndex++];
        }

        public int GetChangesetCount()
        {
            return mSortedChangesets.Count;
        }

        public bool HasMoreChangeset()
        {
            return mIndex < mSortedChangesets.Count;
        }

        /// <summary>
        /// Returns the merge source ids for the changeset, or null when it is the destination of no
        /// merge link.
        /// </summary>
        internal List<long> GetMerges(ChangesetInfo cset)
        {
            List<long> merges;
            if (mMergesByDst.TryGetValue(cset.ChangesetId, out merges))
            {
                return merges;
            }

            return null;
        }

        /// <summary>
        /// Round-robin over a queue: a changeset whose parent or merge sources are not yet
        /// processed goes to the back, so ready changesets keep their original relative order.
        /// </summary>
        void SortChangesets(IList<ChangesetInfo> changesets)
        {
            Queue<ChangesetInfo> csetQueue = new Queue<ChangesetInfo>();
            foreach (ChangesetInfo csetInfo in changesets)
            {
                csetQueue.Enqueue(csetInfo);
            }

            int iterWithoutValid = 0;
            while (csetQueue.Count > 0)
            {
                // Once more consecutive requeues have happened than items remain, every pending
                // changeset has been retried without progress, so the dependencies can never be
                // met.
                if (iterWithoutValid > csetQueue.Count)
                {
                    throw new Exception(Localization.GetString(
                        "BISYNC_CHANGESETS_NOT_SORTED"));
                }

                ChangesetInfo cset = csetQueue.Dequeue();

                if (HasPendingDependencies(cset))
                {
                    csetQueue.Enqueue(cset);
                    iterWithoutValid++;
                    continue;
                }

                // Any progress resets the counter, because a newly processed changeset may unblock
                // ones already requeued.
                iterWithoutValid = 0;

                SetAsProcessed(cset);
            }
        }

        bool HasPendingDependencies(ChangesetInfo csetInfo)
        {
            bool bIsParentProcessed = IsParentProcessed(csetInfo);

            bool bAreMergesProcessed = AreMergedChangesetsProcessed(csetInfo);

            return !bIsParentProcessed || !bAreMergesProcessed;
        }

        bool IsParentProcessed(ChangesetInfo csetInfo)
        {
            return IsChangesetProcessed(csetInfo.ParentId);
        }

        /// <summary>
        /// Ids absent from the input count as processed, so parents and merge sources already
        /// present locally never block sorting.
        /// </summary>
        bool IsChangesetProcessed(long csetId)
        {
            // changesets outside the list to sort are considered already processed
            if (!mChangesets.ContainsKey(csetId))
                return true;

            return mProcessedChangesets.ContainsKey(csetId);
        }

        bool AreMergedChangesetsProcessed(ChangesetInfo csetInfo)
        {
            List<long> merges;
            if (!mMergesByDst.TryGetValue(csetInfo.ChangesetId, out merges))
                return true; // without any merges we can process it

            foreach(long mergeSrcCsetId in merges)
            {
                if (!IsChangesetProcessed(mergeSrcCsetId))
                    return false;
            }
            return true;
        }

        void BuildMergesCache(IList<MergeLink> merges)
        {
            List<long> dstMerges;
            foreach (MergeLink mergeLink in merges)
            {
                if (!mMergesByDst.TryGetValue(mergeLink.DstCsetId, out dstMerges))
                {
                    dstMerges = new List<long>();
                    mMergesByDst.Add(mergeLink.DstCsetId, dstMerges);
                }

                dstMerges.Add(mergeLink.SrcCsetId);
            }
        }

        void BuildChangesetsCache(IList<ChangesetInfo> changesets)
        {
            foreach (ChangesetInfo csetInfo in changesets)
            {
                // Add throws on a duplicate changeset id, so the input must hold each id once.
                mChangesets.Add(csetInfo.ChangesetId, null);
            }
        }

        void SetAsProcessed(ChangesetInfo csetInfo)
        {
            // Changeset 0 is still marked processed so its children are unblocked, but it never
            // appears in the sorted output.
            mProcessedChangesets.Add(csetInfo.ChangesetId, null);

            if (csetInfo.ChangesetId == 0)
                return; // this is the fake initial changeset

            mSortedChangesets.Add(csetInfo);
        }

        List<ChangesetInfo> mSortedChangesets = new List<ChangesetInfo>();
        Dictionary<long, object> mProcessedChangesets = new Dictionary<long, object>();

        // changesets to process
        Dictionary<long, object> mChangesets = new Dictionary<long, object>();
        Dictionary<long, List<long>> mMergesByDst = new Dictionary<long, List<long>>();

        int mIndex;
    }
}

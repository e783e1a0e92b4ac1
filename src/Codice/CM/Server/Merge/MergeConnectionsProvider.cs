/*
 * Builds the merge-connection graph used to find common ancestors and connected revisions, loading
 * it lazily from an IStoredConnectionsProvider the first time any member needs it. One load
 * creates two providers over the same stored data: a common-ancestor provider and a
 * connected-revisions provider. Every changeset and link added afterwards goes to both providers,
 * so they describe the same graph. When the merge source carries pending merge links, the load
 * adds a virtual local changeset on top of the destination and links those pending merges into it,
 * so merges done but not yet checked in count as connections. Virtual changesets get ids counting
 * down from long.MaxValue, which keeps them apart from stored ids.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    public class MergeConnectionsProvider
    {
        public MergeConnectionsProvider(
            MergeSource source,
            IStoredConnectionsProvider dataProvider)
        {
            mMergeSource = source;
            mDataProvider = dataProvider;
        }

        internal ICommonAncestorProvider<long> GetCommonAncestorProvider()
        {
            Initialize();
            return mCommonAncestorProvider;
        }

        internal IMergeConnectedRevisionsProvider<long> GetConnectedRevisionsProvider()
        {
            Initialize();
            return mConnectedRevisionsProvider;
        }

        /// <summary>
        /// Before initialization the parent is read straight from the data provider, so a lone
        /// parent lookup does not load the whole connection graph.
        /// </summary>
        internal long GetParent(long csetId)
        {
            if (mbInitialized)
                return mCommonAncestorProvider.GetParentId(csetId);

            return mDataProvider.GetParentCsetId(mMergeSource.repInfo.Id, csetId);
        }

        /// <summary>
        /// Creates a virtual changeset whose parent is ancestor0 and whose UtcTicks is the greater
        /// of the two ancestors' depth criteria.
        /// </summary>
        internal long AddVirtualAncestorCset(long ancestor0, long ancestor1)
        {
            Initialize();

            MergeChangeset newParent = new MergeChangeset();

            newParent.ParentId = ancestor0;
            newParent.UtcTicks = Math.Max(
                mCommonAncestorProvider.GetDepthCriterion(ancestor0),
                mCommonAncestorProvider.GetDepthCriterion(ancestor1));

            return AddCset(newParent);
        }

        internal void AddMergeLink(MergeLink merge)
        {
            Initialize();

            AddNormalMergeLink(merge);
        }

        /// <summary>
        /// Runs at most once per instance; the flag is set last, so if loading throws, a later call
        /// tries again.
        /// </summary>
        void Initialize()
        {
            if (mbInitialized)
                return;

            MergeConnectionsData storedMergeConnections =
                GetMergeConnections();

            mCommonAncestorProvider =
                new CommonAncestorBlockDataProvider(storedMergeConnections);

            mConnectedRevisionsProvider =
                new ConnectedRevisionsDataProvider(storedMergeConnections);

            // Must run after both providers exist, because it adds changesets and links to each of
            // them.
            AddPendingMergesToCheckin(storedMergeConnections.Changesets);

            mbInitialized = true;
        }

        MergeConnectionsData GetMergeConnections()
        {
            return mDataProvider.GetMergeConnections(
                mMergeSource.repInfo.Id,
                mMergeSource.mergeOptions);
        }

        void AddPendingMergesToCheckin(IList changesets)
        {
            if (!InProgressMerges())
                return;

            // Replaces the source's destination id with the new virtual changeset's id, so every
            // link built below, and any later use of dstCsetId, targets the uncommitted local
            // state.
            mMergeSource.dstCsetId = AddVirtualLocalCset();

            // The exploder is built only when the first interval link appears, and is then reused
            // for the rest of the loop.
            IntervalExploder intervalExploder = null;

            foreach (PendingMergeLink pendingLink in
                mMergeSource.pendingMergeLinks.Data)
            {
                if (!IsLinkNeeded(pendingLink))
                    continue;

                switch (pendingLink.MergeType)
                {
                    case MergeType.IntervalCherrypick:
                    case MergeType.IntervalCherrypickSubtractive:
                    {
                        if (intervalExploder == null)
                            intervalExploder = new IntervalExploder(changesets);

                        AddExplodedIntervalLink(intervalExploder, pendingLink);
                        break;
                    }

                    case MergeType.CherrypickSubtractive:
                    {
                        AddCherryPickSubtractiveLink(
                            BuildLocalLink(pendingLink.SourceChangesetId));
                        break;
                    }

                    case MergeType.Cherrypicking:
                    {
                        AddCherryPickMergeLink(
                            BuildLocalLink(pendingLink.SourceChangesetId));
                        break;
                    }

                    case MergeType.Merge:
                    {
                        AddNormalMergeLink(
                            BuildLocalLink(pendingLink.SourceChangesetId));
                        break;
                    }
                }
            }
        }

        bool InProgressMerges()
        {
            return mMergeSource.pendingMergeLinks != null &&
                mMergeSource.pendingMergeLinks.Data.Length != 0;
        }

        /// <summary>
        /// The virtual changeset sits on the destination's branch, with the current destination as
        /// its parent and the current time as its UtcTicks.
        /// </summary>
        long AddVirtualLocalCset()
        {
            MergeChangeset localCset = new MergeChangeset();
            localCset.BranchId = mCommonAncestorProvider.GetBranchId(mMergeSource.dstCsetId);
            localCset.ParentId = mMergeSource.dstCsetId;
            localCset.UtcTicks = (ulong)SystemDateTime.GetDateTime().Ticks;

            return AddCset(localCset);
        }

        long AddCset(MergeChangeset cset)
        {
            // Id and CsetId get the same virtual id; the first virtual changeset is long.MaxValue
            // - 1 and the next is long.MaxValue - 2.
            cset.Id = GetNextVirtualCset();
            cset.CsetId = cset.Id;

            mCommonAncestorProvider.AddCset(cset);
            mConnectedRevisionsProvider.AddCset(cset);

            return cset.CsetId;
        }

        bool IsLinkNeeded(PendingMergeLink link)
        {
            // A merge link from the pending merges table is always needed in
            // a normal merge
            if (link.MergeType == MergeType.Merge)
                return true;

            // in a merge -cherrypick, the pending commit (bcs) won't be performed with
            // a cherrypick/cherrypick subtractive spec, we have to tread it like a normal merge
            if (MergeOptionsChecker.IsSubstractive(mMergeSource.mergeOptions))
                return true;

            // Outside a subtractive operation, pending subtractive links are left out of the
            // graph.
            if (link.MergeType == MergeType.IntervalCherrypickSubtractive ||
                link.MergeType == MergeType.CherrypickSubtractive)
                return false;

            // The remaining pending cherrypick links are kept only when the current operation is
            // itself a cherrypick, so a normal merge ignores them.
            return MergeOptionsChecker.IsCherrypick(mMergeSource.mergeOptions);
        }

        void AddExplodedIntervalLink(
            IntervalExploder exploder, PendingMergeLink pendingLink)
        {
            var intervalCsetIds = exploder.GetIntervalChangesets(
                pendingLink.BaseChangesetId, pendingLink.SourceChangesetId);

            // A null result means the interval could not be expanded, so the pending link adds
            // nothing.
            if (intervalCsetIds == null)
                return;

            if (pendingLink.MergeType == MergeType.IntervalCherrypick)
            {
                foreach (long csetId in intervalCsetIds)
                {
                    AddCherryPickMergeLink(BuildLocalLink(csetId));
                }

                return;
            }

            foreach (long csetId in intervalCsetIds)
            {
                AddCherryPickSubtractiveLink(BuildLocalLink(csetId));
            }
        }

        /// <summary>
        /// The destination is read at call time, so this must be called after
        /// AddPendingMergesToCheckin has set dstCsetId to the virtual changeset.
        /// </summary>
        MergeLink BuildLocalLink(long srcCsetId)
        {
            MergeLink newLink = new MergeLink();
            newLink.SrcCsetId = srcCsetId;
            newLink.DstCsetId = mMergeSource.dstCsetId;

            return newLink;
        }

        void AddNormalMergeLink(MergeLink lnk)
        {
            mCommonAncestorProvider.AddMergeLink(lnk);
            mConnectedRevisionsProvider.AddMergeLink(lnk);
        }

        void AddCherryPickMergeLink(MergeLink lnk)
        {
            mCommonAncestorProvider.AddCherryPickMergeLink(lnk);
            mConnectedRevisionsProvider.AddCherryPickMergeLink(lnk);
        }

        void AddCherryPickSubtractiveLink(MergeLink lnk)
        {
            mCommonAncestorProvider.AddCherryPickSubtractiveLink(lnk);
            mConnectedRevisionsProvider.AddCherryPickSubtractiveLink(lnk);
        }

        long GetNextVirtualCset()
        {
            // Pre-decrement, so long.MaxValue itself is never handed out.
            return --mVirtualCsetId;
        }

        long mVirtualCsetId = long.MaxValue;

        bool mbInitialized = false;
        MergeSource mMergeSource;
        IStoredConnectionsProvider mDataProvider;
        ICommonAncestorProvider<long> mCommonAncestorProvider;
        IMergeConnectedRevisionsProvider<long> mConnectedRevisionsProvider;

        /// <summary>
        /// Supplies the stored merge connections and parent lookups for a repository; this provider
        /// calls it only for those two reads.
        /// </summary>
        public interface IStoredConnectionsProvider
        {
            MergeConnectionsData GetMergeConnections(RepId repId, MergeOptions options);
            long GetParentCsetId(RepId repId, long csetId);
        }
    }
}

/*
 * Lets the generic merge traversal walk the graph of replicated changesets by GUID, reading the
 * changeset, merge-link and children dictionaries taken from ReplicationConnectionsData.
 * Guid.Empty serves as the null id: unknown or empty GUIDs give Guid.Empty, a null list or
 * ulong.MaxValue. The depth criterion is the changeset's UTC timestamp in ticks. The confidence
 * range is static, so the Avoid and Reset methods affect every instance at once. Cherry-pick links
 * are not tracked, and both cherry-pick queries return null.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class ConnectedRevisionsReplicationProvider : IConnectedRevisionsProvider<Guid>
    {
        internal ConnectedRevisionsReplicationProvider(ReplicationConnectionsData data)
        {
            mChangesets = data.Changesets;
            mLinksFrom = data.LinksFrom;
            mChildren = data.Children;
        }

        /// <summary>
        /// Setting the range to zero makes depth comparisons exact for every provider until
        /// ResetConfidenceRange is called.
        /// </summary>
        public static void AvoidConfidenceRange()
        {
            mDepthConfidenceRange = 0;
        }

        public static void ResetConfidenceRange()
        {
            mDepthConfidenceRange = DEFAULT_DEPTH_CONFIDENCE_RANGE;
        }

        /////////////////////////////////////////////////
        // IConnectedRevisionsProvider implementation  //
        public bool ExistsCset(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return false;

            return mChangesets.ContainsKey(csetId);
        }

        public Guid GetParentId(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return Guid.Empty;

            ReplicatedChangesetInfo info;
            if (!mChangesets.TryGetValue(csetId, out info))
                return Guid.Empty;

            return info.ParentGUID;
        }

        /// <summary>
        /// ChangesetZero gets depth 0 so it is shallower than any real changeset; empty or unknown
        /// GUIDs get ulong.MaxValue, the deepest possible value.
        /// </summary>
        public ulong GetDepthCriterion(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return ulong.MaxValue;

            if (csetId == InternalGuids.ChangesetZero)
                return 0;

            ReplicatedChangesetInfo info;
            if (!mChangesets.TryGetValue(csetId, out info))
                return ulong.MaxValue;

            // DateTime ticks are never negative, so the cast to ulong keeps the value.
            return (ulong)info.UtcTimeStamp.Ticks;
        }

        public ulong GetDepthConfidanceRange()
        {
            return mDepthConfidenceRange;
        }

        public static void AvoidCondidanceRange()
        {
            mDepthConfidenceRange = 0;
        }

        /// <summary>
        /// Returns the list stored in the children dictionary itself, or null when the changeset
        /// has no children entry.
        /// </summary>
        public List<Guid> GetChildrenChangesetsOf(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return null;

            List<Guid> children = null;
            mChildren.TryGetValue(csetId, out children);
            return children;
        }

        public List<MergeLink> FindMergeLinksFromChangeset(Guid csetId)
        {
            if (csetId == Guid.Empty)
                return null;

            List<MergeLink> srcMergeLinks = null;
            mLinksFrom.TryGetValue(csetId, out srcMergeLinks);

            return srcMergeLinks;
        }

        /// <summary>
        /// The cast throws InvalidCastException for any MergeLink that is not a
        /// ReplicatedMergeLink; the same holds for GetLinkDestination.
        /// </summary>
        public Guid GetLinkSource(MergeLink link)
        {
            ReplicatedMergeLink replicatedLink = (ReplicatedMergeLink)link;
            return replicatedLink.SrcCsetGUID;
        }

        public Guid GetLinkDestination(MergeLink link)
        {
            ReplicatedMergeLink replicatedLink = (ReplicatedMergeLink)link;
            return replicatedLink.DstCsetGUID;
        }

        public Guid GetNullId()
        {
            return Guid.Empty;
        }

        public List<MergeLink> FindCherryPickingLinksFromChangeset(Guid csetId)
        {
            return null;
        }

        public List<MergeLink> FindCherryPickingSubtractiveLinksFromChangeset(Guid csetId)
        {
            return null;
        }

        public bool IsSameId(Guid csetIdA, Guid csetIdB)
        {
            return csetIdA == csetIdB;
        }

        public bool IsNullId(Guid csetId)
        {
            return IsSameId(GetNullId(), csetId);
        }

        /////////////////////////////////////////////////
        //     IConnectedRevisionsProvider impl.       //

        Dictionary<Guid, ReplicatedChangesetInfo> mChangesets;
        Dictionary<Guid, List<MergeLink>> mLinksFrom;
        Dictionary<Guid, List<Guid>> mChildren;

        /// <summary>
        /// A tick is 100 ns, so 86,400,000 ms times 10,000 ticks per ms gives 864,000,000,000
        /// ticks.
        /// </summary>
        const ulong DEFAULT_DEPTH_CONFIDENCE_RANGE = 86400000L * 10000L; // diferencia de 1 dia (en ticks)
        /// <summary>
        /// Static, so shared by all providers and changed by the static setters.
        /// </summary>
        static ulong mDepthConfidenceRange = DEFAULT_DEPTH_CONFIDENCE_RANGE;
    }
}

/*
 * Decides whether a checkin needs a merge first by classifying how a branch head changeset relates
 * to the changeset the client had loaded. Identical changesets, or a head already named as the
 * source of a pending plain merge link, count as connected straight away. Otherwise the
 * repository's merge connections are loaded through a provider. If the checkin carries pending
 * links, a virtual local changeset and its pending merge links are added, and the merge graph is
 * asked whether the head is a parent of the loaded changeset. Only an unconnected result means a
 * merge is needed.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Checkin
{
    public static class MergeNeededChecker
    {
        /// <summary>
        /// Returns true only for Unconnected. srcCset is the changeset that must already be
        /// reachable and dstCset the one being checked; the checkin path passes the branch head and
        /// the loaded changeset in that order.
        /// </summary>
        public static bool IsMergeNeeded(
            RepId repId,
            long srcCset,
            long dstCset,
            long dstBrId,
            PendingMergeLink[] pendingMergeLinks,
            IMergeConnectionsProvider connectionsProvider)
        {
            return ConnectionType.Unconnected == CalculateConnection(
                repId, srcCset, dstCset, dstBrId, pendingMergeLinks, connectionsProvider);
        }

        /// <summary>
        /// Cases are tried from cheapest to most costly. Example: loaded 10 and head 10 give
        /// SameChangeset. With loaded 10, head 12 and a pending merge from 12, the result is
        /// AlreadyMerge. Otherwise the merge graph decides between Descendant and Unconnected.
        /// </summary>
        internal static ConnectionType CalculateConnection(
            RepId repId,
            long srcCset,
            long dstCset,
            long dstBrId,
            PendingMergeLink[] pendingMergeLinks,
            IMergeConnectionsProvider connectionsProvider)
        {
            if (dstCset == srcCset)
                return ConnectionType.SameChangeset;

            long[] mergeCsets = GetMergeCsets(pendingMergeLinks);

            // A head that is already a source of a pending plain merge link counts as merged.
            if (IsMerged(mergeCsets, srcCset))
                return ConnectionType.AlreadyMerge;

            if (IsConnected(dstCset, srcCset, dstBrId, pendingMergeLinks,
                    GetMergeConnections(repId, connectionsProvider)))
                return ConnectionType.Descendant;

            return ConnectionType.Unconnected;
        }

        /// <summary>
        /// Keeps only plain Merge links. Cherrypick and interval links never make a head count as
        /// merged or connected. A null input returns null, which IsMerged treats as no matches.
        /// </summary>
        static long[] GetMergeCsets(PendingMergeLink[] pendingMergeLinks)
        {
            if (pendingMergeLinks == null)
                return null;

            PendingMergeLink[] mergeLinks = System.Array.FindAll(
                pendingMergeLinks, l => MergeType.Merge == l.MergeType);

            long[] result = new long[mergeLinks.Length];

            for (int i = 0; i < result.Length; i++)
            {
                PendingMergeLink link = mergeLinks[i];
                result[i] = link.SourceChangesetId;
            }

            return result;
        }

        static bool IsMerged(long[] mergedCsets, long headCset)
        {
            if (mergedCsets == null)
                return false;

            foreach (long cset in mergedCsets)
            {
                if (cset == headCset)
                    return true;
            }
            return false;
        }

        static MergeConnectionsData GetMergeConnections(
            RepId repId,
            IMergeConnectionsProvider connectionsProvider)
        {
            // Without a provider there is no graph to search, so IsConnected returns false and the
            // result falls to Unconnected, meaning a merge is needed.
            if (connectionsProvider == null)
                return null;

            MergeOptions flags = MergeOptions.Recursive | MergeOptions.Merge;

            return connectionsProvider.GetMergeConnections(repId, flags);
        }

        static bool IsConnected(
            long dstCset,
            long srcCset,
            long dstBrId,
            PendingMergeLink[] pendingMergeLinks,
            MergeConnectionsData connections)
        {
            if (connections == null)
                return false;

            ConnectedRevisionsDataProvider connRevisionsProvider =
                new ConnectedRevisionsDataProvider(connections);

            // The virtual changeset is only added when links are pending. It then replaces
            // dstCset, so the parent query starts from the local changeset and can reach the head
            // through the pending merge links as well as through the loaded changeset.
            if (pendingMergeLinks != null && pendingMergeLinks.Length > 0)
            {
                dstCset = AddVirtualLocalCset(dstCset, dstBrId, connRevisionsProvider);
                AddPendingMergeLinks(dstCset, pendingMergeLinks, connRevisionsProvider);
            }

            ConnectedRevisions<long> connectedRevisions =
                new ConnectedRevisions<long>(connRevisionsProvider);

            return connectedRevisions.IsChangesetParentOf(srcCset, dstCset, false);
        }

        /// <summary>
        /// Models the checkin about to be made as a changeset on the destination branch whose
        /// parent is the loaded changeset. long.MaxValue is used for its ids so that it cannot
        /// collide with a real changeset.
        /// </summary>
        static long AddVirtualLocalCset(
            long dstCset,
            long dstBrId,
            ConnectedRevisionsDataProvider connRevisionsProvider)
        {
            MergeChangeset localCset = new MergeChangeset();
            localCset.BranchId = dstBrId;
            localCset.ParentId = dstCset;
            localCset.UtcTicks = (ulong)SystemDateTime.GetDateTime().Ticks;
            localCset.Id = long.MaxValue;
            localCset.CsetId = long.MaxValue;

            connRevisionsProvider.AddCset(localCset);
            return localCset.CsetId;
        }

        /// <summary>
        /// Each pending plain merge becomes a link from its source changeset into the virtual
        /// changeset, the same edge the real checkin would add.
        /// </summary>
        static void AddPendingMergeLinks(
            long dstCset,
            PendingMergeLink[] pendingMergeLinks,
            ConnectedRevisionsDataProvider connRevisionsProvider)
        {
            foreach (PendingMergeLink pendingMergeLink in pendingMergeLinks)
            {
                if (MergeType.Merge != pendingMergeLink.MergeType)
                    continue;

                MergeLink mergeLink = new MergeLink();
                mergeLink.SrcCsetId = pendingMergeLink.SourceChangesetId;
                mergeLink.DstCsetId = dstCset;

                connRevisionsProvider.AddMergeLink(mergeLink);
            }
        }

        /// <summary>
        /// Production provider that reads merge connections from the data layer. It is passed in
        /// explicitly so that callers can supply another IMergeConnectionsProvider.
        /// </summary>
        internal static readonly IMergeConnectionsProvider DefaultConnectionsProvider =
            new MergeConnectionsProvider();

        internal enum ConnectionType
        {
            SameChangeset,
            AlreadyMerge,
            Descendant,
            Unconnected
        }

        public interface IMergeConnectionsProvider
        {
            MergeConnectionsData GetMergeConnections(
                RepId repId,
                MergeOptions options);
        }

        class MergeConnectionsProvider : MergeNeededChecker.IMergeConnectionsProvider
        {
            public MergeConnectionsData GetMergeConnections(
                RepId repId,
                MergeOptions options)
            {
                return DataQueryFactory.Get().GetMergeConnections(
                        repId, options);
            }
        }
    }
}

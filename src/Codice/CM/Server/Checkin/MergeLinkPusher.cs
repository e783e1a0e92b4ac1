/*
 * Stores a checkin's pending merge links as link realizations in the repository and returns the
 * new link ids in the same order as the input. Each pending link is dispatched on its merge type.
 * Plain merge, cherrypick and subtractive cherrypick links join the source changeset's object id
 * to the destination changeset. Interval variants first get or create an "interval" link from the
 * base changeset to the source changeset. They then link that interval link object to the
 * destination. Two caches live for one CreateMergeLinks call: link name to link type id, and the
 * intervals already found or created.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Checkin;
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Checkin
{
    internal static class MergeLinkPusher
    {
        /// <summary>
        /// result[i] always holds the link id created for pendingMergeLinks[i]. Both caches are new
        /// for each call, so nothing carries over between checkins.
        /// </summary>
        internal static long[] CreateMergeLinks(
            RepId repId, 
            long dstCsetObjId,
            PendingMergeLink[] pendingMergeLinks,
            DateTime timestamp)
        {
            long[] result = new long[pendingMergeLinks.Length];

            Dictionary<string, long> indexedLinks = new Dictionary<string, long>();
            List<Interval> knownIntervals = new List<Interval>();
            for (int i = 0; i < pendingMergeLinks.Length; i++)
            {
                result[i] = CreateMergeLink(
                    repId, dstCsetObjId, pendingMergeLinks[i], timestamp, indexedLinks, knownIntervals);
            }

            return result;
        }

        static long CreateMergeLink(
            RepId repId,
            long dstCsetObjId,
            PendingMergeLink mergeLink,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals)
        {
            // A merge type not handled here throws MERGE_TYPE_NOT_FOUND. Links processed before it
            // in the same call have already been created.
            switch (mergeLink.MergeType)
            {
                case MergeType.Cherrypicking:
                    return CreateCherrypickLink(repId, mergeLink, dstCsetObjId, timestamp, indexedLinks);
                case MergeType.IntervalCherrypick:
                    return CreateIntervalCherrypickLink(repId, mergeLink, dstCsetObjId, 
                        timestamp, indexedLinks, knownIntervals);
                case MergeType.CherrypickSubtractive:
                    return CreateCherrypickSubtractiveLink(repId, mergeLink, dstCsetObjId, timestamp, indexedLinks);
                case MergeType.IntervalCherrypickSubtractive:
                    return CreateIntervalCherrypickSubtractive(repId, mergeLink, 
                        dstCsetObjId, timestamp, indexedLinks, knownIntervals);
                case MergeType.Merge:
                    return CreateRegularMergeLink(repId, mergeLink, dstCsetObjId, timestamp, indexedLinks);
            }

            throw new CmException("MERGE_TYPE_NOT_FOUND");
        }

        static long CreateRegularMergeLink(
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId, 
            DateTime timestamp,
            Dictionary<string, long> indexedLinks)
        {
            // Changesets are referred to by number in the pending link, but links join object ids,
            // so the number is resolved first.
            long srcCsetObjId = GetSrcChangesetObjId(repId, mergeLink);

            return LinkObjects(
               repId, 
               "merge",
               srcCsetObjId, 
               dstCsetObjId, 
               timestamp,
               indexedLinks);
        }

        static long CreateCherrypickLink(
            RepId repId, 
            PendingMergeLink mergeLink,
            long dstCsetObjId, 
            DateTime timestamp,
            Dictionary<string, long> indexedLinks)
        {
            long srcCsetObjId = GetSrcChangesetObjId(repId, mergeLink);

            return LinkObjects(
               repId,
               "cherrypick",
               srcCsetObjId,
               dstCsetObjId,
               timestamp,
               indexedLinks);
        }

        static long CreateIntervalCherrypickLink(
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals)
        {
            long baseCsetObjId = GetBaseChangesetObjId(repId, mergeLink);

            long srcCsetObjId = GetSrcChangesetObjId(repId, mergeLink);

            long intervalLinkObjId = GetOrCreateIntervalLink(
                repId, baseCsetObjId, srcCsetObjId, timestamp, indexedLinks, knownIntervals);

            return LinkObjects(
                repId, 
                "intervalcherrypick",
                intervalLinkObjId, dstCsetObjId, 
                timestamp, indexedLinks);
        }

        static long CreateCherrypickSubtractiveLink(
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks)
        {
            long srcCsetObjId = GetSrcChangesetObjId(repId, mergeLink);

            return LinkObjects(
                repId,
                "cherrypicksubtractive",
                srcCsetObjId,
                dstCsetObjId,
                timestamp,
                indexedLinks);
        }

        /// <summary>
        /// Uses the same interval lookup as the additive case. Because known intervals are keyed
        /// only by their two endpoints, an additive and a subtractive interval pick over the same
        /// range share one interval link.
        /// </summary>
        static long CreateIntervalCherrypickSubtractive(
            RepId repId,
            PendingMergeLink mergeLink,
            long dstCsetObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals)
        {
            long baseCsetObjId = GetBaseChangesetObjId(repId, mergeLink);

            long srcCsetObjId = GetSrcChangesetObjId(repId, mergeLink);

            long intervalLinkObjId = GetOrCreateIntervalLink(
                repId, baseCsetObjId, srcCsetObjId, timestamp, indexedLinks, knownIntervals);

            return LinkObjects(
                repId,
                "intervalcherrypicksubtractive",
                intervalLinkObjId, dstCsetObjId,
                timestamp, indexedLinks);
        }

        /// <summary>
        /// Resolves BaseChangesetId, the start of the picked range, to its changeset object id and
        /// asserts on the result with a message naming the starting interval changeset.
        /// </summary>
        static long GetBaseChangesetObjId(RepId repId, PendingMergeLink mergeLink)
        {
            ChangesetInfo baseCsetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                repId, mergeLink.BaseChangesetId);

            CmAssert.CheckNull(baseCsetInfo,
                "MergeLink: The starting interval changeset does not exist");

            return baseCsetInfo.Id;
        }

        static long GetSrcChangesetObjId(RepId repId, PendingMergeLink mergeLink)
        {
            ChangesetInfo srcCsetInfo = DataQueryFactory.Get().FindChangesetByNumber(
                repId, mergeLink.SourceChangesetId);

            CmAssert.CheckNull(srcCsetInfo, 
                "MergeLink: The source changeset does not exist");

            return srcCsetInfo.Id;
        }

        /// <summary>
        /// Checks three places in turn: the intervals already seen in this call, then an existing
        /// "interval" realization stored between the two objects, and only then creates a new one.
        /// This way repeated intervals reuse a single link.
        /// </summary>
        static long GetOrCreateIntervalLink(
            RepId repId,
            long srcObjId,
            long dstObjId,
            DateTime timeStamp,
            Dictionary<string, long> indexedLinks,
            List<Interval> knownIntervals)
        {
            Interval knownInterval = FindInterval(srcObjId, dstObjId, knownIntervals);
            if (!knownInterval.IsMissing)
                return knownInterval.IntervalId;

            LinkRealizationInfo intervalLink = DataQueryFactory.Get().FindLinkRealization(
                repId, srcObjId, dstObjId, "interval");

            if (intervalLink != null)
            {
                // An interval found stored is remembered too, so later links with the same
                // endpoints skip the query.
                knownIntervals.Add(new Interval(intervalLink.Id, srcObjId, dstObjId));
                return intervalLink.Id;
            }

            long newIntervalLinkId = LinkObjects(
                repId,
                "interval",
                srcObjId,
                dstObjId,
                timeStamp,
                indexedLinks);

            knownIntervals.Add(new Interval(newIntervalLinkId, srcObjId, dstObjId));
            return newIntervalLinkId;
        }

        /// <summary>
        /// Linear scan keyed on the source and destination ids. It returns the Missing sentinel
        /// when nothing matches, rather than null, because Interval is a struct.
        /// </summary>
        static Interval FindInterval(long srcObjId, long dstObjId, List<Interval> knownIntervals)
        {
            foreach (Interval interval in knownIntervals)
            {
                if (interval.SrcId != srcObjId)
                    continue;

                if (interval.DstId == dstObjId)
                    return interval;
            }

            return Interval.Missing;
        }

        /// <summary>
        /// Resolves the link type name to its id once per call and caches it. An unknown name
        /// throws LK_NOT_FOUND. The realization is stamped with the timestamp's ticks and the
        /// current call context's author.
        /// </summary>
        static long LinkObjects(
            RepId repId,
            string linkName,
            long srcObjId,
            long dstObjId,
            DateTime timestamp,
            Dictionary<string, long> indexedLinks)
        {
            long linkNameId;

            if (!indexedLinks.TryGetValue(linkName, out linkNameId))
            {
                LinkInfo linkInfo = DataQueryFactory.Get().FindLinkByName(repId, linkName);
                if (linkInfo == null)
                    throw new CmException("LK_NOT_FOUND", linkName);

                linkNameId = linkInfo.Id;
                indexedLinks.Add(linkName, linkNameId);
            }

            return SecurityManager.SecurityFactory.GetObjectCreator().
                CreateLinkRealization(repId, linkNameId, srcObjId, dstObjId, 
                    (ulong)timestamp.Ticks, CmCallContext.Current.GetAuthor());
        }

        /// <summary>
        /// In-memory record of an interval link and its two endpoints. IntervalId -1 marks the
        /// Missing sentinel checked by IsMissing.
        /// </summary>
        struct Interval
        {
            internal long SrcId;
            internal long DstId;
            internal long IntervalId;

            internal bool IsMissing { get { return IntervalId == -1; } }

            internal Interval(long id, long src, long dst)
            {
                IntervalId = id;
                SrcId = src;
                DstId = dst;
            }

            internal static Interval Missing = new Interval(-1, -1, -1);
        }
    }
}

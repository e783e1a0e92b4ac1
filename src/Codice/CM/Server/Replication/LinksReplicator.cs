using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Collects the link realizations, links and revision merges of one branch for a replication
    /// package; mAddedLinkReals is shared across FetchLinks calls so a realization already gathered
    /// is excluded from later queries.
    /// </summary>
    internal class LinksReplicator
    {
        private PackageWriter mPackageWriter;
        private ReplicatedDataInfo mFinalStatusInfo;
        private Replicator mReplicator;
        private IReplicatorQuery mReplicatorQuery;
        private ReplicatorChangesets mChangesets;
        private ReplicatorProgress mProgress;
        /// <summary>
        /// Keyed by realization id; Dictionary.Add throws on a duplicate, so every query result
        /// must exclude keys already stored here.
        /// </summary>
        private Dictionary<long, ReplicatedObjectInfoPusher> mAddedLinkReals =
            new Dictionary<long, ReplicatedObjectInfoPusher>();

        internal LinksReplicator(
            Replicator replicator,
            PackageWriter packageWriter,
            ReplicatedDataInfo finalStatusInfo,
            IReplicatorQuery replicatorQuery,
            ReplicatorChangesets changesets,
            ReplicatorProgress progress)
        {
            mPackageWriter = packageWriter;
            mFinalStatusInfo = finalStatusInfo;
            mReplicatorQuery = replicatorQuery;
            mReplicator = replicator;
            mChangesets = changesets;
            mProgress = progress;
        }

        internal void FetchLinks(
            RepId repId,
            long brId)
        {
            // Progress is reset per branch, so it reports on this fetch only.
            mProgress.Reset();

            List<ReplicatedLinkRealization> linkReals =
                mReplicatorQuery.GetLinkRealizations(
                    repId, brId, mAddedLinkReals.Keys, mReplicator, mProgress);

            // Stored before the interval query so its exclusion set already holds these ids and
            // the same realization is not returned twice.
            StoreLinkRealizations(linkReals);

            List<long> intervalIds = new List<long>();
            List<long> intervalRealSrcIds = new List<long>();
            GetIntervalLinkReals(repId, linkReals,
                intervalIds, intervalRealSrcIds);

            List<ReplicatedLinkRealization> relevantIntervalReals =
                mReplicatorQuery.GetRelatedIntervals(repId, intervalIds, intervalRealSrcIds, mAddedLinkReals.Keys,
                    mReplicator, mProgress);

            StoreLinkRealizations(relevantIntervalReals);

            // Intervals are merged into one list because filtering must see normal links and their
            // intervals together to resolve each source.
            linkReals.AddRange(relevantIntervalReals);

            // Filtering removes irrelevant entries from linkReals in place; the returned ids leave
            // out interval realizations and drive the revision merge query.
            List<long> filteredIds = FilterLinkRealizations(repId, linkReals);

            // Runs after filtering so only kept realizations become replicated objects and get
            // their ends registered for checking.
            ProcessRelevantLinkRealizations(linkReals);

            // Link ids are taken from the filtered list, so only link definitions still in use are
            // fetched.
            List<long> linkIds = BuildLinkIdsList(linkReals);

            List<LinkInfo> links =
                mReplicatorQuery.GetLinksById(repId, linkIds, mReplicator, mProgress);

            StoreLinks(links);

            List<ReplicatedRevisionMerge> repRevMerges =
                mReplicatorQuery.GetRevisionMerges(
                    repId, filteredIds, mReplicator, mProgress);

            // Both revisions of each merge are registered so they are checked as well.
            foreach (ReplicatedRevisionMerge repRevMerge in repRevMerges)
            {
                mReplicator.AddObjectToCheck(repRevMerge.SrcRevId);
                mReplicator.AddObjectToCheck(repRevMerge.DstRevId);
            }

            mPackageWriter.SerializeLinks(links);
            mPackageWriter.SerializeLinkReals(linkReals);
            mPackageWriter.SerializeRevisionMerges(repRevMerges);

            // Counts are taken from the same lists just serialized, so status matches the package
            // contents.
            mFinalStatusInfo.CreatedLinks = links.Count;
            mFinalStatusInfo.CreatedLinkReals = linkReals.Count;
            mFinalStatusInfo.CreatedRevisionMerges = repRevMerges.Count;
        }

        /// <summary>
        /// Throws if a realization id is already stored; callers rely on the queries excluding
        /// known ids.
        /// </summary>
        void StoreLinkRealizations(
            List<ReplicatedLinkRealization> linkRealizations)
        {
            foreach (ReplicatedLinkRealization repLinkReal in linkRealizations)
            {
                mAddedLinkReals.Add(
                    repLinkReal.Id,
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfo(repLinkReal));
            }
        }

        void StoreLinks(List<LinkInfo> links)
        {
            foreach (LinkInfo link in links)
            {
                ReplicatedObjectInfoPusher objInfo =
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfo(link);

                mReplicator.AddReplicatedObject(objInfo);
            }
        }

        /// <summary>
        /// Normal interval realizations contribute their own id, cherry-pick intervals (plain or
        /// subtractive) their source id; the two lists feed the related interval query.
        /// </summary>
        void GetIntervalLinkReals(
            RepId repId,
            IList<ReplicatedLinkRealization> linkReals,
            IList<long> intervalIds,
            IList<long> intervalRealSrcIds)
        {
            // Each name lookup is assumed to find a link; a null result would throw on the Id
            // access below.
            LinkInfo intervalLink = DataQueryFactory.Get().FindLinkByName(repId,
                "interval");
            LinkInfo intervalCpLink = DataQueryFactory.Get().FindLinkByName(repId,
                "intervalcherrypick");
            LinkInfo intervalCpSubtractiveLink = DataQueryFactory.Get().FindLinkByName(repId,
                "intervalcherrypicksubtractive");

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                if (linkReal.LinkId == intervalLink.Id)
                {
                    intervalIds.Add(linkReal.Id);
                }
                else if (linkReal.LinkId == intervalCpLink.Id ||
                    linkReal.LinkId == intervalCpSubtractiveLink.Id)
                {
                    intervalRealSrcIds.Add(linkReal.SrcId);
                }
            }
        }

        void ProcessRelevantLinkRealizations(
            IList<ReplicatedLinkRealization> relevantLinkReals)
        {
            foreach (ReplicatedLinkRealization linkReal in relevantLinkReals)
            {
                ReplicatedObjectInfoPusher objInfo;

                // Only realizations stored during this or an earlier fetch are registered; an
                // unknown id is skipped silently.
                if (mAddedLinkReals.TryGetValue(linkReal.Id, out objInfo))
                {
                    mReplicator.AddReplicatedObject(objInfo);
                    mReplicator.AddObjectToCheck(linkReal.SrcId);
                    mReplicator.AddObjectToCheck(linkReal.DstId);
                }
            }
        }

        /// <summary>
        /// Keeps realizations whose changesets are fully replicated, mutates linkReals in place,
        /// and returns the ids of kept non-interval realizations.
        /// </summary>
        List<long> FilterLinkRealizations(
            RepId repId,
            IList linkReals)
        {
            Dictionary<long, object> relevantLinkReals = new Dictionary<long, object>();
            Dictionary<long, ReplicatedLinkRealization> intervalsCache = BuildIntervalsCache(repId, linkReals);

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                if (relevantLinkReals.ContainsKey(linkReal.Id))
                    continue;
                // Interval realizations are never judged on their own; they survive only when a
                // relevant link points to them as source.
                if (intervalsCache.ContainsKey(linkReal.Id))
                    continue;

                if (IsRelevantLink(linkReal, intervalsCache))
                {
                    relevantLinkReals.Add(linkReal.Id, null);

                    // Keep the cherrypicked interval's link realization relation if needed
                    // It's importat for the client to have this information so that the pending cherrypicks
                    // are calculated correctly. If this data is missing the client throws an exception
                    if (intervalsCache.ContainsKey(linkReal.SrcId) &&
                        !relevantLinkReals.ContainsKey(linkReal.SrcId))
                    {
                        relevantLinkReals.Add(linkReal.SrcId, null);
                    }
                }
            }

            // Discard irrelevant links
            for (int i = linkReals.Count - 1; i >= 0; i--)
            {
                ReplicatedLinkRealization linkReal =
                    linkReals[i] as ReplicatedLinkRealization;

                if (!relevantLinkReals.ContainsKey(linkReal.Id))
                {
                    linkReals.RemoveAt(i);
                }
            }

            List<long> intervalIds = new List<long>();

            foreach (ReplicatedLinkRealization linkReal in linkReals)
            {
                if (intervalsCache.ContainsKey(linkReal.Id))
                {
                    continue;
                }

                intervalIds.Add(linkReal.Id);
            }

            return intervalIds;
        }

        /// <summary>
        /// Accepts the link when its destination is in a completely replicated changeset;
        /// otherwise, when the source is an interval, it looks one step further to the interval's
        /// own ends.
        /// </summary>
        bool IsRelevantLink(
            ReplicatedLinkRealization linkReal,
            Dictionary<long, ReplicatedLinkRealization> intervals)
        {
            // The second object in a link member is always the core origin of the link
            if (mChangesets.IsReplicatedAsComplete(linkReal.DstId))
            {
                return true;
            }

            // See if the link is a normal one or an interval

            // The source object is safe to be checked because there
            // are no interval/normal link collisions

            bool linkIsIntervalReal =
                intervals.ContainsKey(linkReal.SrcId);

            // A source that is not in the interval cache is treated as a normal object.
            if (!linkIsIntervalReal)
            {
                // The first object in a normal link member is the destination one
                // in the core. So we must know if it is replicated or it's part of
                // a replicable changeset

                // The second object is always referenced by the core

                if (mChangesets.IsReplicatedAsComplete(linkReal.SrcId))
                {
                    return true;
                }

                return false;
            }

            // The second object in an interval is always the core origin of the interval
            // We can't ensure that the first object in an interval is replicated or it's part
            // of a replicable changeset because an interval is the development parent of its
            // source, so we need to check further destination objects

            ReplicatedLinkRealization intervalLinkReal = intervals[linkReal.SrcId];

            if (mChangesets.IsReplicatedAsComplete(intervalLinkReal.DstId))
            {
                return true;
            }

            // As the first object in an interval is the development parent of its
            // source, this first object could be part of a non ready changeset but
            // the parent of its parent could not be doing, so this would be
            // a valid interval

            // On the other hand, consider PostCommit now it's working only per changeset
            // so there is no need to check further intervals

            if (mChangesets.IsReplicatedAsComplete(intervalLinkReal.SrcId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps realization id to realization for the "interval" link only; cherry-pick intervals
        /// are not included. The first entry for a repeated id wins.
        /// </summary>
        Dictionary<long, ReplicatedLinkRealization> BuildIntervalsCache(
            RepId repId,
            IList intervalList)
        {
            Dictionary<long, ReplicatedLinkRealization> intervalsCache =
                new Dictionary<long, ReplicatedLinkRealization>();

            LinkInfo intervalLink = DataQueryFactory.Get().FindLinkByName(repId,
                "interval");

            foreach (ReplicatedLinkRealization repIntervalLnkReal in intervalList)
            {
                if (repIntervalLnkReal.LinkId != intervalLink.Id)
                    continue;

                if (intervalsCache.ContainsKey(repIntervalLnkReal.Id))
                    continue;

                intervalsCache[repIntervalLnkReal.Id] = repIntervalLnkReal;
            }

            return intervalsCache;
        }

        /// <summary>
        /// Keeps first-seen order without duplicates; List.Contains makes this quadratic in the
        /// number of distinct links.
        /// </summary>
        List<long> BuildLinkIdsList(IList<ReplicatedLinkRealization> linkReals)
        {
            List<long> linkIds = new List<long>();

            for (int i = 0; i < linkReals.Count; i++)
            {
                long currentId = linkReals[i].LinkId;

                if (linkIds.Contains(currentId))
                    continue;

                linkIds.Add(currentId);
            }

            return linkIds;
        }
    };
}

/*
 * Writes the link types, link realizations and revision merges from a replication package into the
 * destination repository. WriteLinks, WriteLinkRealizations and WriteRevisionMerges each read one
 * package index. WriteRevisionMerges depends on WriteLinkRealizations having run first, because
 * mLinkRealIdDstCsetMapping is only filled while realizations are stored. Source ids become
 * destination ids through the shared ObjectTranslator and ChangesetTranslator. Each link
 * realization passes a chain of filters before it is created. GetMergeLinks returns the merge
 * changeset pairs collected during WriteLinkRealizations.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class LinksPusher
    {
        /// <summary>
        /// The changesets passed in are indexed by their Id, so GetChangesetInfoFromObjectId can
        /// answer from memory before it queries the data store. A null list leaves that cache
        /// empty. A repeated Id makes Dictionary.Add throw.
        /// </summary>
        internal LinksPusher(
           RepId repId,
           ReplicationProgress progress,
           PackageReader reader,
           TimestampAdjuster timestampAdjuster,
           CommentAdjuster commentAdjuster,
           ReplicatedDataInfo replicatedDataInfo,
           ObjectTranslator objTranslator,
           ChangesetTranslator csetTranslator,
           SeidTranslator seidTranslator,
           List<ChangesetInfo> newChangesets,
           long repositoryAclId)
        {
            mRepId = repId;
            mProgress = progress;
            mPackageReader = reader;
            mTimestampAdjuster = timestampAdjuster;
            mCommentAdjuster = commentAdjuster;
            mReplicatedDataInfo = replicatedDataInfo;
            mObjectTranslator = objTranslator;
            mCsetTranslator = csetTranslator;
            mSeidTranslator = seidTranslator;
            mRepositoryAcl = repositoryAclId;

            if (newChangesets == null)
                return;

            foreach (ChangesetInfo cset in newChangesets)
            {
                mChangesetsByObjectId.Add(cset.Id, cset);
            }
        }

        /// <summary>
        /// Creates in the destination each link type from the package that is not already there. A
        /// link the object translator does not know aborts the whole pass with a CmException. Link
        /// realizations are handled differently: a missing one is only logged and skipped.
        /// </summary>
        internal void WriteLinks()
        {
            IList links = mPackageReader.ReadObjects(ObjectIndex.Links);

            mTimestampAdjuster.Adjust(links);
            mCommentAdjuster.Adjust(links);

            // Progress is advanced for every link, including the ones skipped because they already
            // exist, so the total set here is reached.
            mProgress.SetTotal(links.Count);

            foreach (LinkInfo link in links)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher object_info = mObjectTranslator.GetSrcObj(link.Id);
                if (PusherObjectOperator.IsNull(ref object_info))
                    ThrowMissingLinkError(link);

                // A link type whose GUID was found in the destination during reconciliation is not
                // created again.
                if (object_info.bExists)
                    continue;

                // Reuses the destination id already reserved for this object if there is one.
                // Otherwise it reserves a new one and records it in the translator.
                long dstObjectId = mObjectTranslator.GetDstObjectId(link.Id, object_info);

                SEID protectedRepObjOwner = mSeidTranslator.GetDstProtectedRepObjOwner(object_info.seidId);
                // The timestamp is stored as the tick count of the adjusted UTC time, cast to
                // ulong. The source GUID is kept, so a later reconciliation by GUID finds this
                // link.
                DataStoreFactory.Get().CreateLink(
                    mRepId,
                    dstObjectId,
                    link.Name,
                    link.Comment,
                    (ulong)link.UtcTimeStamp.Ticks,
                    object_info.GUID,
                    mRepositoryAcl,
                    protectedRepObjOwner);

                mReplicatedDataInfo.CreatedLinks++;
            }
        }

        /// <summary>
        /// Creates the package's link realizations in the destination and collects merge pairs for
        /// GetMergeLinks. mMergeLinks is replaced on every call, so GetMergeLinks reflects only the
        /// latest call. The link-type GUIDs and the interval cache are built only when there is at
        /// least one realization.
        /// </summary>
        internal void WriteLinkRealizations()
        {
            mMergeLinks = new List<ReplicatedMergeLink>();
            IList linkReals = mPackageReader.ReadObjects(ObjectIndex.LinkReals);
            mTimestampAdjuster.Adjust(linkReals);
            mCommentAdjuster.Adjust(linkReals);

            if (linkReals == null || linkReals.Count == 0)
                return;

            InitializeMergeTypeGuids();
            // The interval cache is built from the whole package before the loop, because a cherry
            // pick may be processed before the interval realization it points to.
            Dictionary<long, ReplicatedLinkRealization> intervals = BuildIntervalsCache(linkReals);

            mProgress.SetTotal(linkReals.Count);
            foreach (ReplicatedLinkRealization linkInfo in linkReals)
            {
                mProgress.Increment();
                ProcessLinkRealization(linkInfo, intervals);
            }
        }

        /// <summary>
        /// Applies the filters in order, returning early on the first failure, so a rejected
        /// realization is neither mapped nor stored. Interval cherry picks first make sure their
        /// interval is stored, then must land in a complete destination changeset. A merge pair is
        /// recorded and the realization-to-changeset mapping is registered only after every check
        /// has passed, just before the store.
        /// </summary>
        void ProcessLinkRealization(
            ReplicatedLinkRealization link,
            Dictionary<long, ReplicatedLinkRealization> intervals)
        {
            if (!CheckLinkRealization(link))
                return;

            if (!AreLinkedObjectsValid(link))
                return;

            if (IsIntervalMergeType(link) &&
                !ProcessIntervalLinkRealization(link, intervals))
            {
                return;
            }

            if (!IsLinkBetweenCompleteChangesets(link))
                return;

            if (IsMergeLink(link))
                ProcessMergeLink(link);

            RegisterLinkIdDestinationCsetMapping(link);
            StoreLinkRealization(link);
        }

        /// <summary>
        /// Saves only revision merges whose link realization was registered during
        /// WriteLinkRealizations; all others are skipped. The revision and realization ids are
        /// translated to destination ids. Everything kept is saved in one block-store call, and
        /// nothing is written when no entry survives.
        /// </summary>
        internal void WriteRevisionMerges()
        {
            IList revMerges = mPackageReader.ReadObjects(ObjectIndex.RevisionMerges);
            if (revMerges == null || revMerges.Count == 0)
                return;

            List<RevisionMergeData> revMergeData = new List<RevisionMergeData>();
            foreach (ReplicatedRevisionMerge revMerge in revMerges)
            {
                long cset = GetDestinationCsetIdFromLinkId(revMerge.LinkRealId);

                if (cset == -1)
                    continue;

                RevisionMergeData data = new RevisionMergeData();
                data.Type = revMerge.Type;
                data.SourceRevisionId = GetDestinationId(revMerge.SrcRevId);
                data.DestinationRevisionId = GetDestinationId(revMerge.DstRevId);
                data.LinkRealizationId = GetDestinationId(revMerge.LinkRealId);
                data.DestinationChangesetId = cset;
                revMergeData.Add(data);
            }

            if (revMergeData.Count == 0)
                return;

            DataStoreFactory.GetBlockStore().SaveRevisionMerges(mRepId, revMergeData);
        }

        /// <summary>
        /// Creates one realization in the destination. Its two endpoints already carry destination
        /// ids from AreLinkedObjectsValid, and the realization's own id comes from GetDstObjectId.
        /// The owner is taken from the link type's security id. A link type the translator does not
        /// know is logged, and the realization is skipped without being counted.
        /// </summary>
        void StoreLinkRealization(ReplicatedLinkRealization linkInfo)
        {
            ReplicatedObjectInfoPusher srcObjectInfo = mObjectTranslator.GetSrcObj(linkInfo.SrcId);
            ReplicatedObjectInfoPusher dstObjectInfo = mObjectTranslator.GetSrcObj(linkInfo.DstId);

            ReplicatedObjectInfoPusher linkObjectInfo = mObjectTranslator.GetSrcObj(linkInfo.LinkId);
            if (PusherObjectOperator.IsNull(ref linkObjectInfo))
            {
                mLog.ErrorFormat("Link {0} doesn't exist!!!", linkInfo.LinkId);
                return;
            }

            // srcObjInfo is the realization itself, not to be confused with srcObjectInfo, the
            // object at its source end.
            ReplicatedObjectInfoPusher srcObjInfo = mObjectTranslator.GetSrcObj(linkInfo.Id);

            long dstObjId = mObjectTranslator.GetDstObjectId(linkInfo.Id, srcObjInfo);

            SEID protectedRepObjOwner = mSeidTranslator.GetDstProtectedRepObjOwner(linkObjectInfo.seidId);

            DataStoreFactory.Get().CreateLinkRealization(
                mRepId,
                dstObjId,
                linkObjectInfo.ObjectId,
                srcObjectInfo.ObjectId,
                dstObjectInfo.ObjectId,
                (ulong)linkInfo.UtcTimeStamp.Ticks,
                srcObjInfo.GUID,
                protectedRepObjOwner);

            mReplicatedDataInfo.CreatedLinkReals++;
        }

        /// <summary>
        /// Makes sure the interval realization that a cherry pick's SrcId points to exists in the
        /// destination. It returns false, dropping the cherry pick, when the interval is missing
        /// from the package cache or the translator, or fails the endpoint or changeset checks. An
        /// interval that already exists in the destination needs no further work.
        /// </summary>
        bool ProcessIntervalLinkRealization(
            ReplicatedLinkRealization link,
            Dictionary<long, ReplicatedLinkRealization> intervals)
        {
            ReplicatedLinkRealization intervalLinkReal;
            if (!intervals.TryGetValue(link.SrcId, out intervalLinkReal))
                return false;

            ReplicatedObjectInfoPusher intervalSrcObjInfo =
                mObjectTranslator.GetSrcObj(intervalLinkReal.Id);

            if (PusherObjectOperator.IsNull(ref intervalSrcObjInfo))
            {
                mLog.ErrorFormat(
                    "Interval link realization {0} doesn't exist!!!",
                    intervalLinkReal.Id);
                return false;
            }

            if (intervalSrcObjInfo.bExists)
                return true;

            if (!AreLinkedObjectsValid(intervalLinkReal))
                return false;

            if (!IsLinkBetweenCompleteChangesets(intervalLinkReal))
                return false;

            // The interval is stored directly, without RegisterLinkIdDestinationCsetMapping, so
            // WriteRevisionMerges writes no revision merges that reference it.
            StoreLinkRealization(intervalLinkReal);

            // Faking that now exists. Resolver will find it when the cherry pick is managed.
            intervalSrcObjInfo.bExists = true;
            // Writing the updated entry back means the next cherry pick over the same interval
            // stops at the bExists check above, instead of storing the interval a second time.
            mObjectTranslator.Add(intervalLinkReal.Id, intervalSrcObjInfo);

            return true;
        }

        /// <summary>
        /// For interval cherry picks the source end is an interval realization, not a changeset, so
        /// only the destination end is checked.
        /// </summary>
        bool IsLinkBetweenCompleteChangesets(ReplicatedLinkRealization linkReal)
        {
            if (!IsCompleteChangeset(linkReal.DstId))
                return false;

            if (IsIntervalMergeType(linkReal))
                return true;

            return IsCompleteChangeset(linkReal.SrcId);
        }

        bool IsIntervalMergeType(ReplicatedLinkRealization linkReal)
        {
            return
                IsLinkType(linkReal, mIntervalCherryPickGuid) ||
                IsLinkType(linkReal, mSubstractiveIntervalCherryPickGuid);
        }

        /// <summary>
        /// Asks the changeset translator first. Otherwise it maps the object to its destination id
        /// and looks the changeset up through GetChangesetInfoFromObjectId. An unknown object or
        /// changeset counts as incomplete.
        /// </summary>
        bool IsCompleteChangeset(long srcId)
        {
            if (mCsetTranslator.IsSourceChangesetObjIdComplete(srcId))
                return true;

            // not intended for repositories including partial changesets
            ReplicatedObjectInfoPusher objInfo = mObjectTranslator.GetSrcObj(srcId);
            if (PusherObjectOperator.IsNull(ref objInfo))
                return false;

            ChangesetInfo cset = GetChangesetInfoFromObjectId(objInfo.ObjectId);
            if (cset == null)
                return false;

            return cset.bIsComplete;
        }

        /// <summary>
        /// Indexes the package's interval realizations by their own Id, which is the value an
        /// interval cherry pick carries in SrcId. It must run after InitializeMergeTypeGuids,
        /// because IsLinkType compares against mIntervalGuid. A repeated Id makes Dictionary.Add
        /// throw.
        /// </summary>
        Dictionary<long, ReplicatedLinkRealization> BuildIntervalsCache(IList packageLinkReals)
        {
            Dictionary<long, ReplicatedLinkRealization> intervals =
                new Dictionary<long, ReplicatedLinkRealization>();

            foreach (ReplicatedLinkRealization linkReal in packageLinkReals)
            {
                if (!IsLinkType(linkReal, mIntervalGuid))
                    continue;

                intervals.Add(linkReal.Id, linkReal);
            }

            return intervals;
        }

        internal List<ReplicatedMergeLink> GetMergeLinks()
        {
            return mMergeLinks;
        }

        /// <summary>
        /// Returns true only for a realization that is not an interval, is known to the translator
        /// and does not yet exist in the destination. Interval realizations are stored only through
        /// ProcessIntervalLinkRealization, when a cherry pick needs them.
        /// </summary>
        bool CheckLinkRealization(ReplicatedLinkRealization linkInfo)
        {
            if (IsLinkType(linkInfo, mIntervalGuid))
                return false;

            ReplicatedObjectInfoPusher linkObjectInfo = mObjectTranslator.GetSrcObj(linkInfo.Id);
            if (PusherObjectOperator.IsNull(ref linkObjectInfo))
            {
                mLog.ErrorFormat("Link (LinkRealization) {0} doesn't exist!!!", linkInfo.Id);
                return false;
            }

            if (!linkObjectInfo.bExists)
                return true;

            // We must do the merge type check, because we may still finding linkReals belonging to
            // already replicated repositories as we are using cherry picks merge to calculate the
            // revisions to send. If that happens, we must process them here as this is the only place
            // where we have access to the non-replicated ones. This way, we make sure that next time we
            // calculate the set of changesets to replicate we'll take them all.
            // We must *NOT* return null so that object translation continues, because we still need
            // to process those upcoming linkReals to be able to properly calculate the ones that will
            // be pushed.
            if (IsMergeLink(linkInfo))
                ProcessMergeLink(linkInfo);

            return false;
        }

        /// <summary>
        /// Checks one endpoint of a realization. When the endpoint has no destination id yet, it
        /// reserves one through CalculateObjectId and reloads the entry into obj, so the caller
        /// sees the new id. If the id is still -1 after that, CalculateObjectId left the entry
        /// unchanged; this is logged and the link is rejected.
        /// </summary>
        bool IsValidLinkedObject(
            long id,
            System.Guid linkGuid,
            ref ReplicatedObjectInfoPusher obj,
            string logName)
        {
            if (PusherObjectOperator.IsNull(ref obj))
            {
                mLog.ErrorFormat("LinkRealization {0} {1} doesn't exist!!!", logName, id);
                return false;
            }

            if (obj.bIsReference && !obj.bExists)
            {
                mLog.DebugFormat("The {0} object linked by link {1} doesn't exist. Skipping link",
                    logName, linkGuid);
                return false;
            }

            if (obj.ObjectId != -1)
                return true;

            mObjectTranslator.CalculateObjectId(id);
            obj = mObjectTranslator.GetSrcObj(id);
            if (obj.ObjectId != -1)
                return true;

            mLog.InfoFormat("IMPOSSIBLE: The {0} object linked by link {1} doesn't exist. Skipping link",
                logName, linkGuid);
            return false;
        }

        /// <summary>
        /// Records the source and destination changeset GUIDs of a merge. If either one cannot be
        /// resolved, the pair is dropped, so a half-filled pair is never added.
        /// </summary>
        void ProcessMergeLink(ReplicatedLinkRealization merge)
        {
            ReplicatedMergeLink link = new ReplicatedMergeLink();
            Guid srcCsetGuid = GetChangesetGuidFromSourceObjectId(merge.SrcId);
            if (srcCsetGuid == Guid.Empty)
                return;

            link.SrcCsetGUID = srcCsetGuid;
            Guid dstCsetGuid = GetChangesetGuidFromSourceObjectId(merge.DstId);
            if (dstCsetGuid == Guid.Empty)
                return;

            link.DstCsetGUID = dstCsetGuid;
            mMergeLinks.Add(link);
        }

        /// <summary>
        /// The destination end is checked before the source end. The first failure stops the check,
        /// so the other end gets no id reserved.
        /// </summary>
        bool AreLinkedObjectsValid(ReplicatedLinkRealization linkInfo)
        {
            ReplicatedObjectInfoPusher dstObjectInfo = mObjectTranslator.GetSrcObj(linkInfo.DstId);
            if (!IsValidLinkedObject(linkInfo.DstId, linkInfo.GUID, ref dstObjectInfo, "dst"))
                return false;

            ReplicatedObjectInfoPusher srcObjectInfo = mObjectTranslator.GetSrcObj(linkInfo.SrcId);
            if (!IsValidLinkedObject(linkInfo.SrcId, linkInfo.GUID, ref srcObjectInfo, "src"))
                return false;

            return true;
        }

        /// <summary>
        /// Compares the GUID of the realization's link type in the package with a type GUID read
        /// from the destination. A link type the translator does not know counts as no match.
        /// </summary>
        bool IsLinkType(ReplicatedLinkRealization linkReal, System.Guid type)
        {
            ReplicatedObjectInfoPusher linkObjectInfo =
                mObjectTranslator.GetSrcObj(linkReal.LinkId);

            if (PusherObjectOperator.IsNull(ref linkObjectInfo))
                return false;

            return (linkObjectInfo.GUID == type);
        }

        bool IsMergeLink(ReplicatedLinkRealization linkReal)
        {
            return IsLinkType(linkReal, mMergeLinkGuid);
        }

        void ThrowMissingLinkError(LinkInfo link)
        {
            mLog.ErrorFormat("Link {0} (id:{1}) doesn't exist!!!", link.Name, link.Id);
            throw new CmException(
                "REPLICATION_LINK_CANTBELINKED",
                new object[] { link.Name, link.Id });
        }

        /// <summary>
        /// Prefers the changeset translator. Otherwise it uses the object's own GUID, but only when
        /// the object already exists in the destination. Guid.Empty means the changeset was not
        /// resolved.
        /// </summary>
        System.Guid GetChangesetGuidFromSourceObjectId(long objId)
        {
            System.Guid cSetGuid = mCsetTranslator.GetGuidFromSourceObjectId(objId);
            if (cSetGuid != System.Guid.Empty)
                return cSetGuid;

            ReplicatedObjectInfoPusher objInfo = mObjectTranslator.GetSrcObj(objId);
            if (!objInfo.bExists)
                return System.Guid.Empty;

            return objInfo.GUID;
        }

        /// <summary>
        /// Records the destination changeset of the realization's destination end, keyed by the
        /// realization's source id, for WriteRevisionMerges. The indexer overwrites any earlier
        /// entry for the same id. When neither lookup resolves a changeset, nothing is recorded,
        /// and the realization's revision merges are later skipped.
        /// </summary>
        void RegisterLinkIdDestinationCsetMapping(ReplicatedLinkRealization linkReal)
        {
            long cset = mCsetTranslator.GetDestinationChangesetIdFromSourceObjectId(linkReal.DstId);

            if (cset == -1)
            {
                // This is only possible for repositories not performing complete changeset replication
                ReplicatedObjectInfoPusher objInfo = mObjectTranslator.GetSrcObj(linkReal.DstId);
                ChangesetInfo changeset = GetChangesetInfoFromObjectId(objInfo.ObjectId);

                if (changeset == null)
                    return;

                cset = changeset.ChangesetId;
            }

            mLinkRealIdDstCsetMapping[linkReal.Id] = cset;
        }

        /// <summary>
        /// Reads the destination's link types and keeps the GUIDs of four of them, matched by exact
        /// name. A name that is not found leaves its field as it was, which on a new instance is
        /// Guid.Empty.
        /// </summary>
        void InitializeMergeTypeGuids()
        {
            List<LinkInfo> linkTypes = DataQueryFactory.Get().GetLinkList(mRepId);

            foreach (LinkInfo linkType in linkTypes)
            {
                switch (linkType.Name)
                {
                    case "merge":
                        mMergeLinkGuid = linkType.GUID;
                        break;

                    case "intervalcherrypick":
                        mIntervalCherryPickGuid = linkType.GUID;
                        break;

                    case "intervalcherrypicksubtractive":
                        mSubstractiveIntervalCherryPickGuid = linkType.GUID;
                        break;

                    case "interval":
                        mIntervalGuid = linkType.GUID;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the destination id of a source object, or -1 when the translator has no entry
        /// for it.
        /// </summary>
        long GetDestinationId(long srcId)
        {
            ReplicatedObjectInfoPusher srcObjectInfo = mObjectTranslator.GetSrcObj(srcId);
            if (PusherObjectOperator.IsNull(ref srcObjectInfo))
                return -1;

            return srcObjectInfo.ObjectId;
        }

        /// <summary>
        /// Returns -1 when the realization was not registered during WriteLinkRealizations.
        /// </summary>
        long GetDestinationCsetIdFromLinkId(long linkId)
        {
            long cset;
            if (mLinkRealIdDstCsetMapping.TryGetValue(linkId, out cset))
                return cset;

            return -1;
        }

        /// <summary>
        /// Looks in the local cache first, then in the data store. A null result is cached as well,
        /// so an unknown object id is queried only once. Each changeset found also primes the
        /// changeset translator with its GUID-to-destination-id pair, unless that pair is already
        /// cached.
        /// </summary>
        ChangesetInfo GetChangesetInfoFromObjectId(long objId)
        {
            ChangesetInfo csetInfo;
            if (mChangesetsByObjectId.TryGetValue(objId, out csetInfo))
                return csetInfo;

            csetInfo = DataQueryFactory.Get().FindChangesetByObjectId(mRepId, objId);
            mChangesetsByObjectId[objId] = csetInfo;

            if (csetInfo == null)
                return csetInfo;

            if (mCsetTranslator.IsDestinationChangesetIdCached(csetInfo.GUID))
                return csetInfo;

            mCsetTranslator.CacheDstCsetId(csetInfo.GUID, csetInfo.ChangesetId);

            return csetInfo;
        }

        RepId mRepId;
        ReplicationProgress mProgress;
        PackageReader mPackageReader;
        TimestampAdjuster mTimestampAdjuster;
        CommentAdjuster mCommentAdjuster;

        ReplicatedDataInfo mReplicatedDataInfo;
        ObjectTranslator mObjectTranslator;
        ChangesetTranslator mCsetTranslator;
        SeidTranslator mSeidTranslator;
        long mRepositoryAcl;

        /// <summary>
        /// Filled from the constructor's list and by data store lookups, null values included.
        /// </summary>
        Dictionary<long, ChangesetInfo> mChangesetsByObjectId =
            new Dictionary<long, ChangesetInfo>();
        List<ReplicatedMergeLink> mMergeLinks = new List<ReplicatedMergeLink>();
        /// <summary>
        /// Maps a source link realization id to a destination changeset id. It is written in
        /// RegisterLinkIdDestinationCsetMapping and read in WriteRevisionMerges.
        /// </summary>
        Dictionary<long, long> mLinkRealIdDstCsetMapping = new Dictionary<long, long>();

        /// <summary>
        /// Link-type GUIDs from the destination repository, set by InitializeMergeTypeGuids.
        /// </summary>
        Guid mMergeLinkGuid;
        Guid mIntervalCherryPickGuid;
        Guid mSubstractiveIntervalCherryPickGuid;
        Guid mIntervalGuid;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

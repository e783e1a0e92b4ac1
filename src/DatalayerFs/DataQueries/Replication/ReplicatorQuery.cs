/*
 * Answers the replication engine's data requests against file-based storage for one organization's
 * repository. Each interface method resolves the organization id, hands the work to a per-entity
 * query or row reader over the repository's files, and maps rows to replication types. The
 * SeidCache and BlobIndexCache passed in are shared with those queries. Most methods check the
 * cancelable process after reading and inside their loops, returning an empty list or the items
 * built so far. Progress is set to the result count, incremented once per item, or added to the
 * current value, depending on the method.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server;
using Codice.CM.Server.Serialization.Replication;
using Codice.Utils;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

namespace DatalayerFs.DataQueries.Replication
{
    /// <summary>
    /// Pack = 1 places the 16 GUID bytes directly after the 4-byte Id, so the row is 20 bytes with
    /// no padding.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    internal struct IdGuidRow
    {
        /// <summary>
        /// Pins the first byte of the GUID buffer so the pointer stays valid while
        /// GuidBuilder.Build reads from it; taking the row by ref avoids copying the struct.
        /// </summary>
        internal static unsafe System.Guid GetGuid (
            ref IdGuidRow guidid)
        {
            fixed (byte * pGuid = &guidid.Guid.FixedElementField)
            {
                return GuidBuilder.Build(pGuid);
            }
        }

        /// <summary>
        /// Only one byte field is declared, but Size = 16 reserves 16 bytes; FixedElementField is
        /// the address of the first of them.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=16)]
        [System.Runtime.CompilerServices.UnsafeValueType]
        public struct GuidBuffer
        {
            public byte FixedElementField;
        }

        internal Int32 Id;
        internal GuidBuffer Guid;
    };

    class ReplicatorQuery : IReplicatorQuery
    {
        /// <summary>
        /// The organization id is not stored here; GetOrganizationId resolves it again on every
        /// call.
        /// </summary>
        internal ReplicatorQuery(
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mBlobIndexCache = blobIndexCache;
        }

        List<ItemInfo> IReplicatorQuery.GetBranchItems(
            RepId repId,
            long branchId,
            ICollection<long> itemIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // The branch id is narrowed to int with an unchecked cast, so callers must pass ids
            // that fit in an int.
            List<ItemInfo> result = ItemQuery.GetBranchItems(
                 GetOrganizationId(), repId, (int)branchId, itemIdsToLoad,
                 cancelableProcess, mStorageFiles, mSeidCache);

            // Set replaces the previous progress value with this call's item count.
            replicatorProgress.Set(result.Count);

            return result;
        }

        List<BranchInfo> IReplicatorQuery.GetBranchesFromIds(
            RepId repId,
            ICollection<long> branchIds,
            ICancelableProcess cancelableProcess)
        {
            return BranchQuery.GetBranchesFromIds(
                GetOrganizationId(), repId, branchIds, cancelableProcess,
                mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<MarkerInfo> IReplicatorQuery.GetBranchLabels(
            RepId repId,
            long brId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<ChangesetRow> csets =
                ChangesetQuery.GetCompleteBranchChangesets(
                    GetOrganizationId(), repId, (int)brId, mStorageFiles);

            if (cancelableProcess.IsCanceled())
                return new List<MarkerInfo>();

            // Labels are looked up by the changeset number (ChangesetId), not by the row Id that
            // GetLinkRealizationsAffectingChangesets uses.
            List<int> changesetIds = new List<int>(csets.Count);
            foreach(ChangesetRow cset in csets)
                changesetIds.Add(cset.ChangesetId);

            List<MarkerInfo> result = LabelQuery.GetLabelsFromChangesets(
                GetOrganizationId(), repId, changesetIds, cancelableProcess,
                mStorageFiles, mSeidCache, mBlobIndexCache);

            replicatorProgress.Set(result.Count);

            return result;
        }

        List<ReviewInfo> IReplicatorQuery.GetBranchReviews(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<ReviewInfo> reviewInfo = ReviewQuery.GetBranchReviews(
                GetOrganizationId(), repId, (int)branchId, cancelableProcess,
                mStorageFiles, mSeidCache);

            replicatorProgress.Set(reviewInfo.Count);

            return reviewInfo;
        }

        List<ReviewCommentInfo> IReplicatorQuery.GetReviewComments(
            RepId repId,
            List<long> reviewsIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<ReviewCommentInfo> commentsInfo = ReviewCommentQuery.GetReviewCommentsFromReviews(
                GetOrganizationId(), repId, reviewsIds, cancelableProcess,
                mStorageFiles, mSeidCache, mBlobIndexCache);

            // This adds to the current progress value, so counts from successive calls accumulate,
            // unlike the Set(result.Count) used by most methods.
            replicatorProgress.Set(replicatorProgress.GetValue() + commentsInfo.Count);

            return commentsInfo;
        }

        List<ReplicatedAttributeRealization> IReplicatorQuery.GetAttributeRealizationsFromBranchObjects(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<long> branchObjectIds = BranchQuery.GetBranchObjectIds(
                GetOrganizationId(), repId, (int)branchId, mStorageFiles);

            // When the repository has a changeset zero, its object id is added, so its attribute
            // realizations come back for every branch; -1 means it was not found and nothing is
            // added.
            int zeroObjId = ChangesetQuery.GetChangesetZeroObjectId(
                GetOrganizationId(), repId, mStorageFiles);

            if (zeroObjId != -1)
                branchObjectIds.Add(zeroObjId);

            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedAttributeRealization>();

            List<ReplicatedAttributeRealization> attrReals =
                AttributeRealizationQuery.GetReplicatedAttributeRealizations(
                    GetOrganizationId(), repId, branchObjectIds,
                    cancelableProcess, mStorageFiles, mSeidCache);

            replicatorProgress.Set(attrReals.Count);

            return attrReals;
        }

        List<AttributeInfo> IReplicatorQuery.GetAttributes(
            RepId repId,
            List<long> attributeIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Attribute ids are narrowed to int for the underlying query, so each must fit in an
            // int.
            List<int> dbAttrIdsToLoad = new List<int>(attributeIdsToLoad.Count);

            foreach (long attrId in attributeIdsToLoad)
            {
                int intAttrId = (int)attrId;

                dbAttrIdsToLoad.Add(intAttrId);
            }

            List<AttributeInfo> attrNames = AttributeQuery.GetAttributesById(
                GetOrganizationId(), repId, dbAttrIdsToLoad, cancelableProcess,
                mStorageFiles, mSeidCache, mBlobIndexCache);

            replicatorProgress.Set(attrNames.Count);

            return attrNames;
        }

        List<ChangesetInfo> IReplicatorQuery.GetChangesets(
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<ChangesetInfo> changesetsInfo = BranchQuery.GetChangesetsOnBranch(
                GetOrganizationId(), repId, (int)branchId, cancelableProcess,
                mStorageFiles, mSeidCache, mBlobIndexCache);

            replicatorProgress.Set(changesetsInfo.Count);

            return changesetsInfo;
        }

        List<ChangesetInfo> IReplicatorQuery.GetPartialChangesets(
            RepId repId,
            List<long> pendingToReadCsetIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Unlike the other lookups, no cancelable process is passed here, so this read cannot
            // be cut short.
            List<ChangesetInfo> changesetsInfo = ChangesetQuery.FindChangesetsByNumber(
                GetOrganizationId(), repId, pendingToReadCsetIds, mStorageFiles,
                mSeidCache, mBlobIndexCache);

            replicatorProgress.Set(changesetsInfo.Count);

            return changesetsInfo;
        }

        List<ReplicatedMoveRealization> IReplicatorQuery.GetMoveRealizations(
            RepId repId,
            DateTime startingDate,
            DateTime endDate,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Reads only the move realizations whose date falls in the given interval.
            List<MoveRealizationRow> moves = MoveRealizationReader.Read(
                new FindByMoveRealizationDateInterval(startingDate, endDate),
                mStorageFiles.GetRepositoryMoveRealizationsFile(GetOrganizationId(), repId));

            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedMoveRealization>();

            List<ReplicatedMoveRealization> result =
                new List<ReplicatedMoveRealization>();

            for (int i = 0; i < moves.Count; i++)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                MoveRealizationRow move = moves[i];
                // A null dictionary disables the filter, so every move in the interval is
                // returned. Otherwise a move is kept only when its source revision id is a key.
                if (replicatedObjects != null &&
                    !replicatedObjects.ContainsKey(move.SrcRevId))
                    continue;

                result.Add(BuildReplicatedMoveRealization(repId, ref move));

                // Progress tracks the number of moves kept so far, not the number scanned.
                replicatorProgress.Set(result.Count);
            }

            return result;
        }

        List<SEID> IReplicatorQuery.GetSeidsFromIds(
            RepId repId,
            List<long> seidIds)
        {
            List<SEID> seids = new List<SEID>(seidIds.Count);

            foreach(long l in seidIds)
            {
                // Each id is narrowed to int before the cache lookup, and the results keep the
                // input order.
                int seidId = (int)l;

                seids.Add(mSeidCache.GetRepositorySeid(
                    GetOrganizationId(), repId, seidId));
            }

            return seids;
        }

        List<ReplicatedObjectInfoPusher> IReplicatorQuery.GetUnconnectedObjects(
            RepId repId,
            List<long> unconnectedIds,
            ICancelableProcess cancelableProcess)
        {
            // Ids with no entry in the GUID table are left out of the result. Output follows the
            // order of unconnectedIds, so a repeated id yields repeated entries.
            Dictionary<long, Guid> guidTable = GuidTableQuery.GetGuidTableIndexedById(
                GetOrganizationId(), repId, unconnectedIds, mStorageFiles);

            List<ReplicatedObjectInfoPusher> result =
                new List<ReplicatedObjectInfoPusher>(guidTable.Count);

            foreach (long id in unconnectedIds)
            {
                if (guidTable.TryGetValue(id, out Guid guid))
                {
                    // Only the id and GUID are known, so the object is sent as a reference with -1
                    // SEID and ACL ids.
                    result.Add(BuildReplicatedObjectInfoPusher(id, guid));
                }
            }

            return result;
        }

        List<ReplicatedLinkRealization> IReplicatorQuery.GetLinkRealizations(
            RepId repId,
            long branchId,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Collects link realizations whose objects are this branch's changesets, from the
            // branch's complete changeset list.
            List<LinkRealizationRow> linkRealRows =
                GetLinkRealizationsAffectingChangesets(
                    repId,
                    ChangesetQuery.GetCompleteBranchChangesets(
                        GetOrganizationId(), repId, (int)branchId, mStorageFiles));

            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedLinkRealization>();

            List<ReplicatedLinkRealization> linkReals =
                new List<ReplicatedLinkRealization>(linkRealRows.Count);

            for (int i = 0; i < linkRealRows.Count; i++)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                LinkRealizationRow linkRealRow = linkRealRows[i];
                // We don't want to send other side the same link realization
                // that we already sent because an interval is included in a
                // changeset and also related with by id
                if (addedLinkReals.Contains(linkRealRow.Id))
                    continue;

                // Skipped rows neither add an item nor advance progress.
                linkReals.Add(BuildReplicatedLinkRealization(repId, ref linkRealRow));

                // Progress is advanced once for each realization actually added.
                replicatorProgress.Increment();
            }

            return linkReals;
        }

        List<ReplicatedLinkRealization> IReplicatorQuery.GetRelatedIntervals(
            RepId repId,
            List<long> intervalIds,
            List<long> intervalRealSrcIds,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Returns rows that match either the given interval ids or the given source ids.
            List<LinkRealizationRow> linkRealRows =
                LinkRealizationReader.Read(
                    new FindByLinkRealizationIdsOrSrcIds(intervalRealSrcIds, intervalIds),
                    mStorageFiles.GetRepositoryLinkRealizationsFile(GetOrganizationId(), repId));

            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedLinkRealization>();

            List<ReplicatedLinkRealization> linkReals =
                new List<ReplicatedLinkRealization>();

            for (int i = 0; i < linkRealRows.Count; i++)
            {
                // A cancel in the loop returns the items built so far, which has the same effect
                // as the break used in GetLinkRealizations.
                if (cancelableProcess.IsCanceled())
                    return linkReals;

                LinkRealizationRow linkRealRow = linkRealRows[i];

                // We don't want to send other side the same link realization
                // that we already sent because an interval is included in a
                // changeset and also related with by id
                if (addedLinkReals.Contains(linkRealRow.Id))
                    continue;

                // Progress is incremented before the add here but after it in GetLinkRealizations;
                // the final count is the same in both.
                replicatorProgress.Increment();

                linkReals.Add(BuildReplicatedLinkRealization(repId, ref linkRealRow));
            }

            return linkReals;
        }

        List<LinkInfo> IReplicatorQuery.GetLinksById(
            RepId repId,
            List<long> linkIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<int> dbLinkIds = new List<int>(linkIds.Count);

            foreach (long linkId in linkIds)
            {
                // Link ids are narrowed to int for the underlying query.
                int intLinkId = (int)linkId;

                dbLinkIds.Add(intLinkId);
            }

            List<LinkInfo> links = LinkQuery.GetLinksById(
                GetOrganizationId(), repId, dbLinkIds, cancelableProcess,
                mStorageFiles, mSeidCache, mBlobIndexCache);

            // Like GetReviewComments, this adds to the existing progress value instead of
            // replacing it.
            replicatorProgress.Set(replicatorProgress.GetValue() + links.Count);

            return links;
        }

        List<ReplicatedRevisionMerge> IReplicatorQuery.GetRevisionMerges(
            RepId repId,
            List<long> relevantLinkRealIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<int> dbRelevantLinkRealIds = new List<int>(
                relevantLinkRealIds.Count);

            foreach (long linkRealId in relevantLinkRealIds)
            {
                int intRlid = (int)linkRealId;

                dbRelevantLinkRealIds.Add(intRlid);
            }

            // The file is read before any cancel check; cancellation is only checked inside the
            // copy loop below.
            List<RevisionMergeRow> merges = RevisionMergeReader.Read(
                 new FindByRevisionMergeLinkRealizationIds(dbRelevantLinkRealIds),
                 mStorageFiles.GetRepositoryRevisionMergesFile(GetOrganizationId(), repId));

            List<ReplicatedRevisionMerge> result =
                new List<ReplicatedRevisionMerge>(merges.Count);

            foreach (RevisionMergeRow merge in merges)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                // A field-by-field copy from the stored row; no cache lookups are needed for
                // merges.
                ReplicatedRevisionMerge revMerge = new ReplicatedRevisionMerge();
                revMerge.Type = merge.Type;
                revMerge.LinkRealId = merge.LinkRealizationId;
                revMerge.SrcRevId = merge.SourceRevisionId;
                revMerge.DstRevId = merge.DestinationRevisionId;

                result.Add(revMerge);

                replicatorProgress.Increment();
            }

            return result;
        }

        private List<LinkRealizationRow> GetLinkRealizationsAffectingChangesets(
            RepId repId,
            List<ChangesetRow> csets)
        {
            // Uses the changeset row Id, which the object filter matches against, and not the
            // ChangesetId number used for labels.
            List<int> changesetIds = new List<int>(csets.Count);
            foreach(ChangesetRow cset in csets)
                changesetIds.Add(cset.Id);

            return LinkRealizationReader.Read(
                    new FindByLinkRealizationObjects(changesetIds),
                    mStorageFiles.GetRepositoryLinkRealizationsFile(GetOrganizationId(), repId));
        }

        private ReplicatedMoveRealization BuildReplicatedMoveRealization(
            RepId repId,
            ref MoveRealizationRow moveReal)
        {
            ReplicatedMoveRealization result = new ReplicatedMoveRealization();

            result.Id = moveReal.Id;
            result.RepId = repId;
            // The GUID is built from the row's byte array, whereas link realizations read theirs
            // through the pinned buffer in GetGuid.
            result.GUID = new Guid(moveReal.Guid);
            result.FIdOwner = moveReal.OwnerId;
            // The owner SEID is resolved through the shared cache from the row's owner id.
            result.Owner = mSeidCache.GetRepositorySeid(GetOrganizationId(), repId, moveReal.OwnerId);
            // The stored value is used as ticks; new DateTime(long) gives an Unspecified kind, and
            // the value is stored as the UTC timestamp without conversion.
            result.UtcTimeStamp = new DateTime(moveReal.Timestamp);
            result.ItemId = moveReal.ItemId;
            result.SrcDirRevId = moveReal.SrcRevId;
            result.SrcCMPath = moveReal.SrcPath;
            result.DstDirRevId = moveReal.DstRevId;
            result.DstCMPath = moveReal.DstPath;
            // The ACL id is fixed at -1 for every move realization; no ACL is read from the row.
            result.FIdAcl = -1;

            return result;
        }

        private ReplicatedLinkRealization BuildReplicatedLinkRealization(
            RepId repId,
            ref LinkRealizationRow linkReal)
        {
            ReplicatedLinkRealization result = new ReplicatedLinkRealization();

            result.Id = linkReal.Id;
            result.RepId = repId;
            // Reads the GUID from the row's fixed buffer through the row type's pinning helper.
            result.GUID = LinkRealizationRow.GetGuid(ref linkReal);
            result.UtcTimeStamp = new DateTime(linkReal.Timestamp);
            result.FIdOwner = linkReal.OwnerId;
            result.Owner = mSeidCache.GetRepositorySeid(GetOrganizationId(), repId, linkReal.OwnerId);
            result.LinkId = linkReal.LinkId;
            result.SrcId = linkReal.SrcId;
            result.DstId = linkReal.DstId;
            // As with moves, every link realization is sent with an ACL id of -1.
            result.FIdAcl = -1;

            return result;
        }

        private ReplicatedObjectInfoPusher BuildReplicatedObjectInfoPusher(
            long id,
            Guid guid)
        {
            return new ReplicatedObjectInfoPusher
            {
                ObjectId = id,
                GUID = guid,
                seidId = -1,
                aclId = -1,
                bIsReference = true
            };
        }

        /// <summary>
        /// Resolved on every call instead of being cached, so each query uses the organization
        /// current at call time.
        /// </summary>
        private uint GetOrganizationId()
        {
            return Codice.CM.Server.Organizations.
                GetOrganizationId(mGetOrganizationId);
        }

        /// <summary>
        /// These caches and storage handles are passed on unchanged to every query and reader this
        /// class calls.
        /// </summary>
        private readonly SeidCache mSeidCache;
        private readonly IGetOrganizationId mGetOrganizationId;
        private readonly StorageFiles mStorageFiles;
        private readonly BlobIndexCache mBlobIndexCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

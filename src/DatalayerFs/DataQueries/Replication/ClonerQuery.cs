/*
 * Serves the read side of repository cloning from file-based storage. Each IClonerQuery method
 * resolves the current organization id on every call, then either delegates to a per-object-type
 * query class or reads a repository table directly. Rows read directly are converted into
 * replication objects. Owner ids are turned into SEIDs through the shared SeidCache. Of the passed
 * ICancelableProcess values, only the attribute realization query receives one. The other methods
 * ignore theirs.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server;

using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries.Replication
{
    /// <summary>
    /// Holds only shared storage and caches, so one instance can answer queries for any repository
    /// id passed in.
    /// </summary>
    internal class ClonerQuery : IClonerQuery
    {
        internal ClonerQuery(
            StorageFiles storageFiles,            
            Caches.SeidCache seidCache,
            Caches.BlobIndexCache blobIndexCache,
            Caches.RevisionIndexCache revisionIndexCache,
            IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mBlobIndexCache = blobIndexCache;
            mRevisionIndexCache = revisionIndexCache;
        }

        /// <summary>
        /// The resolver is bound to the organization current at this call.
        /// </summary>
        ISeidIdResolver IClonerQuery.GetSeidIdResolver()
        {
            return new FsSeidIdResolver(
                GetOrganizationId(), mSeidCache);
        }

        /// <summary>
        /// Branches, changesets, comments, attributes, labels and links also need the blob index
        /// cache, while items and reviews are read with the SEID cache alone.
        /// </summary>
        List<BranchInfo> IClonerQuery.GetAllBranches(RepId repId, ICancelableProcess cancelableProcess)
        {
            return BranchQuery.GetAllBranches(
                GetOrganizationId(), repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ItemInfo> IClonerQuery.GetAllItems(RepId repId, ICancelableProcess cancelableProcess)
        {
            return ItemQuery.GetAllItems(
                GetOrganizationId(), repId, mStorageFiles, mSeidCache);
        }

        List<ChangesetInfo> IClonerQuery.GetAllChangesets(RepId repId, ICancelableProcess cancelableProcess)
        {
            return ChangesetQuery.GetAllChangesets<ChangesetInfo>(
                GetOrganizationId(), repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ReviewInfo> IClonerQuery.GetAllReviews(RepId repId, ICancelableProcess cancelableProcess)
        {
            return ReviewQuery.GetAllReviews(
                GetOrganizationId(), repId, mStorageFiles, mSeidCache);
        }

        List<ReviewCommentInfo> IClonerQuery.GetAllReviewComments(RepId repId, ICancelableProcess cancelableProcess)
        {
            return ReviewCommentQuery.GetAllReviewComments(
                GetOrganizationId(), repId, mStorageFiles, 
                mSeidCache, mBlobIndexCache);
        }

        List<AttributeInfo> IClonerQuery.GetAllAttributes(RepId repId, ICancelableProcess cancelableProcess)
        {
            return AttributeQuery.GetAllAttributes(
                GetOrganizationId(), repId, mStorageFiles, 
                mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// This is the only query that receives the cancelable process, and the revision index
        /// cache is passed along with it.
        /// </summary>
        List<ReplicatedAttributeRealization> IClonerQuery.GetAllAttributeRealizations(RepId repId, ICancelableProcess cancelableProcess)
        {
            return AttributeRealizationQuery.GetAllReplicatedAttributeRealizations(
                GetOrganizationId(), repId, cancelableProcess, mStorageFiles, 
                mSeidCache, mRevisionIndexCache);
        }

        List<MarkerInfo> IClonerQuery.GetAllLabels(RepId repId, ICancelableProcess cancelableProcess)
        {
            return LabelQuery.GetAllLabels(
                GetOrganizationId(), repId, mStorageFiles, 
                mSeidCache, mBlobIndexCache);
        }

        List<LinkInfo> IClonerQuery.GetAllLinks(RepId repId, ICancelableProcess cancelableProcess)
        {
            return LinkQuery.GetAllLinks(GetOrganizationId(), repId, mStorageFiles, 
                mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Incomplete rows are dropped from the list before conversion, so the result holds only
        /// the rows that pass IncompleteLinkRealizationRowFilter. The list capacity is sized after
        /// filtering.
        /// </summary>
        List<ReplicatedLinkRealization> IClonerQuery.GetAllLinkRealizations(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            uint organizationId = GetOrganizationId();

            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.ReadAll(
                    mStorageFiles.GetRepositoryLinkRealizationsFile(organizationId, repId));

            IncompleteLinkRealizationRowFilter.FilterIncomplete(
                organizationId, repId, linkRealizations, mStorageFiles);

            List<ReplicatedLinkRealization> result = new List<ReplicatedLinkRealization>(
                linkRealizations.Count);
            for (int i = 0; i < linkRealizations.Count; ++i)
            {
                LinkRealizationRow row = linkRealizations[i];

                ReplicatedLinkRealization lr = new ReplicatedLinkRealization();
                lr.Id = row.Id;
                lr.RepId = repId;
                lr.FIdOwner = row.OwnerId;
                lr.Owner = mSeidCache.GetRepositorySeid(
                    organizationId, repId, row.OwnerId);
                lr.LinkId = row.LinkId;
                lr.SrcId = row.SrcId;
                lr.DstId = row.DstId;
                // The GUID is taken from the row through the LinkRealizationRow helper. The move
                // realizations below instead build it directly from the row's raw bytes.
                lr.GUID = LinkRealizationRow.GetGuid(ref row);
                // The stored timestamp is used as DateTime ticks. Comment is always empty and
                // FIdAcl is always -1 for these objects, since the row supplies neither.
                lr.UtcTimeStamp = new DateTime(row.Timestamp);
                lr.Comment = string.Empty;
                lr.FIdAcl = -1;

                result.Add(lr);
            }

            return result;
        }

        /// <summary>
        /// A field-by-field copy of every revision merge row. No owner or GUID is resolved, and no
        /// filtering is applied.
        /// </summary>
        List<ReplicatedRevisionMerge> IClonerQuery.GetAllRevisionMerges(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            List<RevisionMergeRow> rows = RevisionMergeReader.ReadAll(
                mStorageFiles.GetRepositoryRevisionMergesFile(
                    GetOrganizationId(), repId));

            List<ReplicatedRevisionMerge> result = 
                new List<ReplicatedRevisionMerge>(rows.Count);
            for (int i = 0; i < rows.Count; ++i)
            {
                RevisionMergeRow row = rows[i];

                ReplicatedRevisionMerge mergeObj = new ReplicatedRevisionMerge();
                mergeObj.SrcRevId = row.SourceRevisionId;
                mergeObj.DstRevId = row.DestinationRevisionId;
                mergeObj.Type = row.Type;
                mergeObj.LinkRealId = row.LinkRealizationId;

                result.Add(mergeObj);
            }

            return result;
        }

        /// <summary>
        /// Converts every move realization row. Unlike link realizations, no incomplete-row filter
        /// is applied first. The GUID is built from the row's raw bytes, and the timestamp is read
        /// as ticks.
        /// </summary>
        List<ReplicatedMoveRealization> IClonerQuery.GetAllMoveRealizations(
            RepId repId, ICancelableProcess cancelableProcess)
        {
            uint organizationId = GetOrganizationId();

            List<MoveRealizationRow> moveRealizations = MoveRealizationReader.ReadAll(
                    mStorageFiles.GetRepositoryMoveRealizationsFile(organizationId, repId));

            List<ReplicatedMoveRealization> result = new List<ReplicatedMoveRealization>(
                moveRealizations.Count);
            for (int i = 0; i < moveRealizations.Count; ++i)
            {
                MoveRealizationRow row = moveRealizations[i];

                ReplicatedMoveRealization moveReal = new ReplicatedMoveRealization();
                moveReal.Id = row.Id;
                moveReal.RepId = repId;
                moveReal.GUID = new Guid(row.Guid);
                moveReal.FIdOwner = row.OwnerId;
                moveReal.Owner = mSeidCache.GetRepositorySeid(
                    organizationId, repId, row.OwnerId);
                moveReal.ItemId = row.ItemId;
                moveReal.SrcCMPath = row.SrcPath;
                moveReal.SrcDirRevId = row.SrcRevId;
                moveReal.DstCMPath = row.DstPath;
                moveReal.DstDirRevId = row.DstRevId;
                moveReal.UtcTimeStamp = new DateTime(row.Timestamp);
                // As with link realizations, no ACL or comment is stored in the row, so these are
                // set to -1 and empty.
                moveReal.FIdAcl = -1;
                moveReal.Comment = string.Empty;

                result.Add(moveReal);
            }

            return result;
        }

        /// <summary>
        /// Looked up on every query rather than cached, so each call uses the organization current
        /// at that moment.
        /// </summary>
        uint GetOrganizationId()
        {
            return Organizations.GetOrganizationId(mGetOrganizationId);
        }

        readonly IGetOrganizationId mGetOrganizationId;
        readonly StorageFiles mStorageFiles;
        readonly Caches.SeidCache mSeidCache;
        readonly Caches.RevisionIndexCache mRevisionIndexCache;
        readonly Caches.BlobIndexCache mBlobIndexCache;
    }
}

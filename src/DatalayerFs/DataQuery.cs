/*
 * Answers the read queries of IDataQuery and hands out its object, changeset and shelve ids from a
 * file-backed store. Nearly every member forwards to a static helper such as BranchQuery,
 * ChangesetQuery, LinkQuery, RevisionQuery or TreeReader. Each call passes the organization id,
 * the repository id, StorageFiles and whichever caches that helper takes. The caches,
 * transactions, sequences and branch name provider are set once in the constructor and shared by
 * all calls; FlushTreeCache is the only member that changes a cache directly. Cross-type lookups
 * such as GetObjectType and GetObjectIdFromGuid try several helpers in a fixed order, and the
 * first match wins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using static Codice.CM.Data.BranchNameResolver;
using Codice.CM.Server;
using Codice.Utils;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.Transactions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.DataQueries;
using DatalayerFs.DataQueries.Replication;
using BranchExplorerQuery = DatalayerFs.DataQueries.BranchExplorerQuery;
using MergeConnectionsRetriever = DatalayerFs.DataQueries.MergeConnectionsRetriever;

namespace DatalayerFs
{
    /// <summary>
    /// Implements IDataQuery explicitly, so its members can only be reached through an IDataQuery
    /// reference. That is why the shorter GetRevisionMerges overload casts this to IDataQuery to
    /// call the longer overload.
    /// </summary>
    class DataQuery : IDataQuery
    {
        /// <summary>
        /// Stores the injected dependencies for the object's lifetime; sequences, storage files,
        /// caches and transactions are not copied and stay shared with whoever supplied them.
        /// </summary>
        internal DataQuery(ISequences sequences,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            AclIdCache aclIdCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions,
            IGetOrganizationId getOrganizationId)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            // The branch name provider is built here from the same storage files and organization
            // source, not injected. This one instance is used by every name-resolving call below:
            // GetBranchInfos, GetBranchInfoList, GetChildBranches, history, the branch explorer,
            // sync branches and several cases of the query switch.
            mBranchNameProvider = new BranchNameProvider(storageFiles, getOrganizationId);
            mSeidActivator = seidActivator;
            mSeidCache = seidCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mBlobIndexCache = blobIndexCache;
            mTreeCache = treeCache;
            mAclIdCache = aclIdCache;
            mTransactions = transactions;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// Ids arrive as long, but the storage helpers take int. The unchecked (int) cast keeps
        /// only the low 32 bits, and the same narrowing applies to every (int) cast in this class.
        /// </summary>
        bool IDataQuery.IsBranchEmpty(RepId repId, long brId)
        {
            return BranchQuery.IsBranchEmpty(
                Organizations.GetOrganizationId(mGetOrganizationId), repId,
                (int)brId, mStorageFiles);
        }

        /// <summary>
        /// Loads a single branch without the BranchNameResolver pass that GetBranchInfos and
        /// GetBranchInfoList apply to their lists.
        /// </summary>
        BranchInfo IDataQuery.GetBranchInfo(RepId repId, long brId)
        {
            return BranchQuery.GetBranchInfo(
                Organizations.GetOrganizationId(mGetOrganizationId), repId,
                (int)brId, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions);
        }

        /// <summary>
        /// A null or empty id list returns a new empty list before the organization id is read or
        /// storage is touched.
        /// </summary>
        List<BranchInfo> IDataQuery.GetBranchInfos(RepId repId, List<long> brIds)
        {
            if (brIds == null || brIds.Count == 0)
                return new List<BranchInfo>(0);

            uint orgId = GetOrganizationId();

            List<BranchInfo> branches = BranchQuery.GetBranchesFromIds(orgId,
                repId, brIds, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions);

            // Names are resolved on the loaded list with the shared provider before it is
            // returned; the list returned is the same object passed in here.
            BranchNameResolver.ResolveBranchNames(
                repId, branches, mBranchNameProvider);

            return branches;
        }

        /// <summary>
        /// The parent id is narrowed to int like the other ids; the branch is matched by both its
        /// name and that parent.
        /// </summary>
        BranchInfo IDataQuery.GetBranchByNameAndParent(
            RepId repId, string branchName, long parentId)
        {
            return BranchQuery.GetBranchByNameAndParent(
                Organizations.GetOrganizationId(mGetOrganizationId), repId,
                branchName, (int)parentId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Reads the child entries of one revision and is the only caller here that passes the item
        /// name, child index, revision index and tree caches together without transactions.
        /// </summary>
        ChildItem[] IDataQuery.GetRevisionChildren(RepId repId, long revisionId)
        {
            return RevisionChildrenReader.GetRevisionChildren(
                Organizations.GetOrganizationId(mGetOrganizationId), repId,
                (int)revisionId, mStorageFiles, mItemNameCache,
                mChildItemIndexCache, mRevisionIndexCache, mTreeCache);
        }

        /// <summary>
        /// Tries each object kind in a fixed order and returns the first that knows the id: branch,
        /// revision, changeset, label (Marker), item, attribute realization, attribute, link
        /// realization, link, secured path. An id that matches more than one kind reports the
        /// earlier one. An id that matches none costs all ten lookups and yields Unknown.
        /// </summary>
        ObjectType IDataQuery.GetObjectType(RepId repId, long id)
        {
            uint orgId = GetOrganizationId();
            int intId = (int)id;

            // The first three probes report a miss as Guid.Empty rather than null, so a non-empty
            // guid means the id exists as that kind.
            if (!Guid.Equals(BranchQuery.GetBranchGuidFromId(
                orgId, repId, intId, mStorageFiles), Guid.Empty))
            {
                return ObjectType.Branch;
            }

            if (!Guid.Equals(RevisionQuery.GetRevisionGuidFromId(
                orgId, repId, intId, mStorageFiles, mRevisionIndexCache), Guid.Empty))
            {
                return ObjectType.Revision;
            }

            if (!Guid.Equals(ChangesetQuery.GetChangesetGuidFromId(
                orgId, repId, intId, mStorageFiles), Guid.Empty))
            {
                return ObjectType.ChangeSet;
            }

            // From here the probes report a miss as a null info object instead of an empty guid.
            if (LabelQuery.FindLabelById(
                orgId, repId, intId, mStorageFiles,
                mSeidCache, mBlobIndexCache) != null)
            {
                return ObjectType.Marker;
            }

            if (ItemQuery.GetItemInfo(
                orgId, repId, intId, mStorageFiles, mSeidCache) != null)
            {
                return ObjectType.Item;
            }

            if (AttributeRealizationQuery.GetAttributeRealization(
                orgId, repId, intId, mStorageFiles, mSeidCache) != null)
            {
                return ObjectType.AttributeRealization;
            }

            if (AttributeQuery.FindAttributeInfoById(
                orgId, repId, intId, mStorageFiles,
                mSeidCache, mBlobIndexCache, mTransactions) != null)
            {
                return ObjectType.Attribute;
            }

            if (LinkQuery.FindLinkRealizationById(
                orgId, repId, intId, mStorageFiles, mSeidCache) != null)
            {
                return ObjectType.LinkRealization;
            }

            if (LinkQuery.FindLinkInfoById(
                orgId, repId, intId, mStorageFiles,
                mSeidCache, mBlobIndexCache) != null)
            {
                return ObjectType.Link;
            }

            // SecuredPathQuery is an instance type built per call. It takes the organization
            // source rather than the resolved id, and its GetSecuredPath call takes no
            // organization id.
            ISecuredPathQuery query = new SecuredPathQuery(
                mStorageFiles, mSeidCache, mGetOrganizationId);

            if (query.GetSecuredPath(repId, intId) != null)
                return ObjectType.SecuredPath;

            return ObjectType.Unknown;
        }

        /// <summary>
        /// No null or empty check is made. A null list throws in the foreach, and an empty list is
        /// still passed to RevisionQuery.
        /// </summary>
        List<RevisionInfo> IDataQuery.GetRevisionInfos(RepId repId, List<long> revIds)
        {
            List<int> intIds = new List<int>();

            foreach (long id in revIds)
                intIds.Add((int)id);

            return RevisionQuery.GetRevisionInfos(GetOrganizationId(), repId, intIds,
                mStorageFiles, mSeidCache, mRevisionIndexCache);
        }

        /// <summary>
        /// Item and changeset ids are both narrowed to int before the lookup.
        /// </summary>
        RevisionInfo IDataQuery.GetRevisionInfoForItemAndChangeset(
            RepId repId, long itemId, long csetId)
        {
            return RevisionQuery.GetRevisionInfoForItemAndChangeset(GetOrganizationId(),
                repId, (int)itemId, (int)csetId,
                mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Returns one realization for the source, destination and link name; FindLinkRealizations
        /// below takes the same arguments and returns a list.
        /// </summary>
        LinkRealizationInfo IDataQuery.FindLinkRealization(
            RepId repId, long srcId, long dstId, string linkName)
        {
            return LinkQuery.FindLinkRealization(GetOrganizationId(),
                repId, (int)srcId, (int)dstId, linkName,
                mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Uses the same helper that GetObjectType probes for the LinkRealization kind.
        /// </summary>
        LinkRealizationInfo IDataQuery.FindLinkRealizationInfoByObjectId(
            RepId repId, long objId)
        {
            return LinkQuery.FindLinkRealizationById(
                GetOrganizationId(), repId, (int) objId,
                mStorageFiles, mSeidCache);
        }

        List<LinkRealizationInfo> IDataQuery.FindLinkRealizations(
            RepId repId, long srcId, long dstId, string linkName)
        {
            return LinkQuery.FindLinkRealizationsFromXToY(GetOrganizationId(),
                repId, (int)srcId, (int)dstId, linkName,
                mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Matches on destination and link name only, with no source id.
        /// </summary>
        List<LinkRealizationInfo> IDataQuery.FindLinkRealizationsToObj(
            RepId repId, long dstId, string linkName)
        {
            return LinkQuery.FindLinkRealizationsToObj(GetOrganizationId(),
                repId, (int)dstId, linkName,
                mStorageFiles, mSeidCache);
        }

        LinkInfo IDataQuery.FindLinkByName(RepId repId, string linkName)
        {
            return LinkQuery.FindLinkInfoByName(GetOrganizationId(),
                repId, linkName, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        LinkInfo IDataQuery.FindLinkById(RepId repId, long linkId)
        {
            return LinkQuery.FindLinkInfoById(GetOrganizationId(),
                repId, (int)linkId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// The number is narrowed to int, and this single lookup also receives mTransactions, which
        /// the plural FindChangesetsByNumber does not.
        /// </summary>
        ChangesetInfo IDataQuery.FindChangesetByNumber(RepId repId, long csNumber)
        {
            return ChangesetQuery.FindChangesetByNumber(GetOrganizationId(),
                repId, (int)csNumber, mStorageFiles, mSeidCache, mBlobIndexCache, mTransactions);
        }

        List<ChangesetInfo> IDataQuery.FindChangesetsByNumber(
            RepId repId, ICollection<long> csNumbers)
        {
            return ChangesetQuery.FindChangesetsByNumber(
                GetOrganizationId(), repId, csNumbers,
                mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// The object id is passed as long with no narrowing, unlike most lookups here.
        /// </summary>
        ChangesetInfo IDataQuery.FindChangesetByObjectId(RepId repId, long objId)
        {
            return ChangesetQuery.FindChangesetByObjectId(GetOrganizationId(),
                repId, objId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Markers are stored and looked up as labels through LabelQuery.
        /// </summary>
        MarkerInfo IDataQuery.FindMarkerByName(RepId repId, string markerName)
        {
            return LabelQuery.FindLabelByName(
                GetOrganizationId(), repId, markerName, mStorageFiles,
                mSeidCache, mBlobIndexCache);
        }

        MarkerInfo IDataQuery.FindMarkerById(RepId repId, long markerId)
        {
            return LabelQuery.FindLabelById(
                GetOrganizationId(), repId, (int)markerId, mStorageFiles,
                mSeidCache, mBlobIndexCache);
        }

        AttributeInfo IDataQuery.GetAttributeInfo(RepId repId, string attributeName)
        {
            return AttributeQuery.FindAttributeInfoByName(
                GetOrganizationId(), repId, attributeName, mStorageFiles,
                mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// The id overload passes mTransactions to AttributeQuery; the name overload above does
        /// not.
        /// </summary>
        AttributeInfo IDataQuery.GetAttributeInfo(RepId repId, long attributeId)
        {
            return AttributeQuery.FindAttributeInfoById(
                GetOrganizationId(), repId, (int)attributeId, mStorageFiles,
                mSeidCache, mBlobIndexCache, mTransactions);
        }

        AttributeRealizationInfo IDataQuery.GetAttributeRealizationInfo(
            RepId repId, long attributeRealizationId)
        {
            return AttributeRealizationQuery.GetAttributeRealization(
                GetOrganizationId(), repId, (int)attributeRealizationId,
                mStorageFiles, mSeidCache);
        }

        AttributeRealizationInfo IDataQuery.FindAttributeRealizationForObject(
            RepId repId, long attributeId, long objectId)
        {
            return AttributeRealizationQuery.FindAttributeRealizationForObject(
                GetOrganizationId(), repId, (int)attributeId,
                (int)objectId, mStorageFiles, mSeidCache);
        }

        RepositoryUsageStats IDataQuery.GetRepositoryUsage(RepId repId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns realizations of every attribute on the given objects; the overload below limits
        /// them to one attribute name.
        /// </summary>
        List<AttributeRealizationInfo> IDataQuery.FindAttributeRealizationForObjects(
            RepId repId, List<long> objectIds)
        {
            return AttributeRealizationQuery.FindAttributeRealizationForObjects(
                GetOrganizationId(), repId, objectIds, mStorageFiles, mSeidCache);
        }

        List<AttributeRealizationInfo> IDataQuery.FindAttributeRealizationForObjects(
            RepId repId, string attribute, List<long> objIds)
        {
            return AttributeRealizationQuery.FindAttributeRealizationForObjects(
                GetOrganizationId(), repId, attribute, objIds, mStorageFiles, mSeidCache);
        }

        List<AttributeRealizationInfo> IDataQuery.FindAttributeRealizationForValues(
            RepId repId, string attribute, List<string> values)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the values for the named attribute from storage files alone, without the seid
        /// cache.
        /// </summary>
        List<string> IDataQuery.GetValuesForAttribute(RepId repId, string attributeName)
        {
            return AttributeRealizationQuery.GetValuesForAttribute(
                GetOrganizationId(), repId, attributeName, mStorageFiles);
        }

        /// <summary>
        /// The helper takes the branch name provider alongside the caches.
        /// </summary>
        HistoryBase[] IDataQuery.GetRevisionHistory(RepId repId, long itemId)
        {
            return HistoryQuery.GetRevisionHistory(GetOrganizationId(), repId,
                (int)itemId, mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ReviewInfo IDataQuery.GetReviewInfo(RepId repId, long id)
        {
            return ReviewQuery.GetReviewInfo(GetOrganizationId(), repId, (int)id,
                mStorageFiles, mSeidCache);
        }

        Codice.CM.Common.ReviewCommentInfo IDataQuery.GetReviewCommentInfo(RepId repId, long id)
        {
            return ReviewCommentQuery.GetReviewCommentInfo(GetOrganizationId(), repId, (int)id,
                mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        CodeReviewCommentInfo IDataQuery.GetCodeReviewCommentInfo(RepId repId, long id)
        {
            return ReviewCommentQuery.GetCodeReviewCommentInfo(GetOrganizationId(), repId, (int)id,
                mStorageFiles, mSeidCache, mBlobIndexCache);
        }
        /// <summary>
        /// All labels of the repository, returned as MarkerInfo.
        /// </summary>
        List<MarkerInfo> IDataQuery.GetMarkerList(RepId repId)
        {
            return LabelQuery.GetAllLabels(GetOrganizationId(), repId,
                mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Loads every branch, then resolves names on the whole list with the shared provider, as
        /// GetBranchInfos does for selected ids.
        /// </summary>
        List<BranchInfo> IDataQuery.GetBranchInfoList(RepId repId)
        {
            List<BranchInfo> branchInfoList = BranchQuery.GetAllBranches(GetOrganizationId(),
                repId, mStorageFiles, mSeidCache, mBlobIndexCache);

            BranchNameResolver.ResolveBranchNames(repId, branchInfoList, mBranchNameProvider);

            return branchInfoList;
        }

        /// <summary>
        /// Here the provider is passed into the helper instead of running BranchNameResolver
        /// afterwards.
        /// </summary>
        List<BranchInfo> IDataQuery.GetChildBranches(RepId repId, long brId)
        {
            return BranchQuery.GetChildBranchInfoList(GetOrganizationId(), repId,
                (int)brId, mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<LinkInfo> IDataQuery.GetLinkList(RepId repId)
        {
            return LinkQuery.GetAllLinks(GetOrganizationId(),
                repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ItemInfo IDataQuery.GetItemInfo(RepId repId, long itemId)
        {
            return ItemQuery.GetItemInfo(GetOrganizationId(),
                repId, (int)itemId, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Uses the widest set of dependencies of any lookup, because the helper reads trees
        /// through the item name, child index, revision index and tree caches and through
        /// transactions.
        /// </summary>
        string[] IDataQuery.GetLastItemNames(RepId repId, long[] itemIds)
        {
            return LastItemNameResolver.GetLastItemNames(GetOrganizationId(),
                repId, itemIds, mStorageFiles, mSeidCache, mItemNameCache,
                mChildItemIndexCache, mRevisionIndexCache, mTreeCache, mTransactions);
        }

        /// <summary>
        /// The only member that uses mSeidActivator and mAclIdCache; the raw query string goes to
        /// QueryExecutor unchanged.
        /// </summary>
        DataSet IDataQuery.ExecuteRepositoryQuery(RepId repId, string query)
        {
            return QueryExecutor.ExecuteRepositoryQuery(GetOrganizationId(), repId, query,
                mStorageFiles, mSeidActivator, mSeidCache, mTreeCache, mAclIdCache);
        }

        DataSet IDataQuery.ExecuteRepositoriesQuery(string query)
        {
            throw new NotImplementedException();
        }

        SerializedBranchExplorerData IDataQuery.GetReleaseDiagramInfo(
             RepId repId, DateTime start, DateTime end, int stage)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The time window and the branch name provider go straight to the explorer query.
        /// </summary>
        ServerBranchExplorerData IDataQuery.GetBranchExplorer(RepId repId,
            DateTime start, DateTime end)
        {
            return BranchExplorerQuery.GetBranchExplorerData(GetOrganizationId(), repId,
                start, end, mBranchNameProvider, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Chooses a finder from query.ObjectType and passes it query.Conditions. AttributeEntity
        /// finds attribute definitions while Attribute finds attribute realizations. LinkEntity
        /// finds links while Link finds link realizations. Marker finds labels, Changeset finds
        /// complete changesets and Merge finds merge link realizations. Any type not listed throws
        /// NotSupportedException with the type in its message.
        /// </summary>
        IList IDataQuery.GetObjectsForRepositoryQuery(RepId repId, Query query)
        {
            uint orgId = GetOrganizationId();

            switch (query.ObjectType)
            {
                // Move and removed realizations both go through MoveRealizationQuery and are the
                // only cases that use the revision index cache.
                case EnumQueryObjectType.MoveRealization:
                    return MoveRealizationQuery.FindMoveRealizations(orgId, repId,
                        query.Conditions, mStorageFiles, mSeidCache, mRevisionIndexCache);
                case EnumQueryObjectType.RemovedRealization:
                    return MoveRealizationQuery.FindRemoveRealizations(orgId, repId,
                        query.Conditions, mStorageFiles, mSeidCache, mRevisionIndexCache);
                case EnumQueryObjectType.Branch:
                    return BranchQuery.FindBranches(orgId, repId, query.Conditions, mBranchNameProvider,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Revision:
                    return RevisionQuery.FindRevisions(orgId, repId, query.Conditions, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.LinkEntity:
                    return LinkQuery.FindLinks(orgId, repId, query.Conditions, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.AttributeEntity:
                    return AttributeQuery.FindAttributes(orgId, repId, query.Conditions, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Attribute:
                    return AttributeRealizationQuery.FindAttributeRealizations(
                        orgId, repId, query.Conditions, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Marker:
                    return LabelQuery.FindLabels(orgId, repId, query.Conditions, mBranchNameProvider,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Changeset:
                    return ChangesetQuery.FindCompleteChangesets(
                        orgId, repId, query.Conditions, mBranchNameProvider, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Shelve:
                    return ChangesetQuery.FindShelves(orgId, repId, query.Conditions, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Link:
                    return LinkQuery.FindLinkRealizations(orgId, repId, query.Conditions, mStorageFiles,
                        mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.Merge:
                    return LinkQuery.FindMergeLinkRealizations(orgId, repId, query.Conditions,
                        mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
                // This case builds its own SecuredPathQuery from the organization source, then
                // also passes the resolved organization id and the branch name provider.
                case EnumQueryObjectType.SecuredPath:
                    SecuredPathQuery query1 = new SecuredPathQuery(mStorageFiles,
                        mSeidCache, mGetOrganizationId);
                    return query1.FindExtendedSecuredPaths(orgId, repId, query.Conditions,
                        mBranchNameProvider);
                // Replication sources are found from storage files alone; replication logs below
                // also take the seid cache.
                case EnumQueryObjectType.ReplicationSource:
                    return ReplicationSourceQuery.FindReplicationSources(
                        orgId, repId, query.Conditions, mStorageFiles);
                case EnumQueryObjectType.ReplicationLog:
                    return ReplicationSourceQuery.FindReplicationLogs(orgId, repId,
                        query.Conditions, mStorageFiles, mSeidCache);
                case EnumQueryObjectType.Review:
                    return ReviewQuery.FindReviews(orgId, repId, query.Conditions,
                        mStorageFiles, mSeidCache);
                case EnumQueryObjectType.ReviewComment:
                    return ReviewCommentQuery.FindReviewComments(orgId, repId, query.Conditions,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                case EnumQueryObjectType.ChangeReviewComment:
                    return ReviewCommentQuery.FindChangeReviewComments(orgId, repId, query.Conditions,
                        mStorageFiles, mSeidCache, mBlobIndexCache);
                // Users are found from storage files alone, without any cache.
                case EnumQueryObjectType.User:
                    return SeidQuery.FindUsers(orgId, repId, query.Conditions,
                        mStorageFiles);
                default:
                    throw new NotSupportedException(string.Format(
                        "find is not supported for object '{0}'", query.ObjectType));
            }
        }

        /// <summary>
        /// Id allocation is delegated to ISequences for the current organization and repository.
        /// </summary>
        long IDataQuery.GetNextRepositoryObjectId(RepId repId)
        {
            return mSequences.GetNextRepositoryObjectId(GetOrganizationId(), repId);
        }

        long IDataQuery.GetNextRepositoryObjectDataId(RepId repId)
        {
            return -1;
        }

        /// <summary>
        /// Reserves count ids in one sequence call, which returns the first, then lists them
        /// consecutively. For example, a start of 100 with count 3 gives [100, 101, 102]. A count
        /// of zero or less leaves the list empty.
        /// </summary>
        List<long> IDataQuery.GetNextRepositoryObjectIds(RepId repId, int count)
        {
            int sequenceStart = mSequences.GetNextRepositoryObjectIds(
                GetOrganizationId(), repId, count);

            List<long> ids = new List<long>();

            for (int i = 0; i < count; i++)
                ids.Add(sequenceStart + i);

            return ids;
        }

        /// <summary>
        /// Paired with MakePersistentRepositoryObjectIdAfterBulkOperation below; both forward
        /// unchanged to ISequences.
        /// </summary>
        long IDataQuery.GetNextRepositoryObjectIdForBulkOperation(RepId repId)
        {
            return mSequences.GetNextRepositoryObjectIdForBulkOperation(
                GetOrganizationId(), repId);
        }

        void IDataQuery.MakePersistentRepositoryObjectIdAfterBulkOperation(RepId repId)
        {
            mSequences.MakePersistentRepositoryObjectIdAfterBulkOperation(
                GetOrganizationId(), repId);
        }

        long IDataQuery.GetNextChangesetId(RepId repId)
        {
            return mSequences.GetNextChangesetId(
                GetOrganizationId(), repId);
        }

        /// <summary>
        /// Returns a single long, whatever the sequence returns for a reservation of count
        /// changeset ids.
        /// </summary>
        long IDataQuery.GetNextChangesetIds(RepId repId, int count)
        {
            return mSequences.GetNextChangesetIds(
                GetOrganizationId(), repId, count);
        }

        long IDataQuery.GetNextShelveId(RepId repId)
        {
            return mSequences.GetNextShelveId(GetOrganizationId(), repId);
        }

        long IDataQuery.GetNextSecurityPathBranchEntryId(RepId repId)
        {
            return -1;
        }

        /// <summary>
        /// Reports a changeset id in use to the sequence, narrowed to int.
        /// </summary>
        void IDataQuery.NotifyChangesetId(RepId repId, long changesetId)
        {
            mSequences.NotifyLastUsedChangesetId(
                GetOrganizationId(), repId, (int)changesetId);
        }

        /// <summary>
        /// Revision, Branch, ChangeSet and Item return the type helper's answer directly, with no
        /// fallback. Unknown tries the review guid, then the revision guid, and falls through to
        /// the guid table when both give -1. Every other type goes straight to the guid table. A
        /// guid found nowhere yields -1.
        /// </summary>
        long IDataQuery.GetObjectIdFromGuid(RepId repId, Guid guid, ObjectType type)
        {
            uint orgId = GetOrganizationId();
            // Declared outside the switch so that the Unknown probes and the final TryGetValue
            // share one variable.
            long id;

            switch(type)
            {
            case ObjectType.Revision:
                return RevisionQuery.GetRevisionIdFromGuid(orgId, repId, guid, mStorageFiles);
            case ObjectType.Branch:
                return BranchQuery.GetBranchIdFromGuid(orgId, repId, guid, mStorageFiles);
            case ObjectType.ChangeSet:
                return ChangesetQuery.GetChangesetIdFromGuid(orgId, repId, guid, mStorageFiles);
            case ObjectType.Item:
                return ItemQuery.GetItemIdFromGuid(orgId, repId, guid, mStorageFiles);
            case ObjectType.Unknown:
                id = ReviewQuery.GetReviewIdFromGuid(orgId, repId, guid, mStorageFiles);
                if (id != -1)
                    return id;

                id = RevisionQuery.GetRevisionIdFromGuid(orgId, repId, guid, mStorageFiles);
                if (id != -1)
                    return id;

                // Leaving the switch sends an unresolved Unknown guid to the generic guid table
                // below.
                break;
            }

            // The guid table helper takes a list, so the single guid is wrapped in a one-element
            // list.
            List<Guid> guids = new List<Guid>() { guid };

            Dictionary<Guid, long> guidTable = GuidTableQuery.GetGuidTableIndexedByGuid(orgId, repId, guids, mStorageFiles);

            bool result = guidTable.TryGetValue(guid, out id);

            if (result)
                return id;

            return -1;
        }

        /// <summary>
        /// When the request holds at least as many guids as the configured limit, the whole table
        /// is loaded instead of a filtered one. For example, with a limit of 1000, a list of 1500
        /// guids returns every entry in the repository. The result can therefore hold guids that
        /// were not asked for. The limit is read from ServerConf on every call.
        /// </summary>
        Dictionary<Guid, long> IDataQuery.GetGuidTable(RepId repId, List<Guid> guids)
        {
            int limit = ServerConf.Get().GetLimitToLoadPusherGuidTableInFull();

            if (guids.Count >= limit)
                return GuidTableQuery.GetGuidTableIndexedByGuid(GetOrganizationId(), repId, mStorageFiles);

            return GuidTableQuery.GetGuidTableIndexedByGuid(
                GetOrganizationId(), repId, guids, mStorageFiles);
        }

        Dictionary<Guid, long> IDataQuery.GetFullGuidTable(RepId repId)
        {
            return GuidTableQuery.GetGuidTableIndexedByGuid(GetOrganizationId(), repId, mStorageFiles);
        }

        /// <summary>
        /// Revision, Branch and ChangeSet use their own id-to-guid helpers. Item reads the item
        /// info and returns Guid.Empty if none is found. Every other type looks the id up in the
        /// guid table indexed by id, again with Guid.Empty on a miss.
        /// </summary>
        Guid IDataQuery.GetGuidFromObjectId(RepId repId, long objId, ObjectType type)
        {
            uint orgId = GetOrganizationId();

            switch (type)
            {
                case ObjectType.Revision:
                    return RevisionQuery.GetRevisionGuidFromId(orgId, repId,
                        (int)objId, mStorageFiles, mRevisionIndexCache);
                case ObjectType.Branch:
                    return BranchQuery.GetBranchGuidFromId(orgId, repId,
                        (int)objId, mStorageFiles);
                case ObjectType.ChangeSet:
                    return ChangesetQuery.GetChangesetGuidFromId(
                        orgId, repId, (int)objId, mStorageFiles);
                case ObjectType.Item:
                    ItemInfo itemInfo = ItemQuery.GetItemInfo(
                        orgId, repId, (int)objId, mStorageFiles, mSeidCache);

                    if (itemInfo == null)
                        return Guid.Empty;

                    return itemInfo.GUID;
                default:
                    List<long> ids = new List<long>() { objId };

                    Dictionary<long, Guid> guidTable = GuidTableQuery.GetGuidTableIndexedById(
                        orgId, repId, ids, mStorageFiles);

                    Guid guid;

                    if (!guidTable.TryGetValue(objId, out guid))
                        return Guid.Empty;

                    return guid;
            }
        }

        /// <summary>
        /// Builds one id-indexed guid table for all ids, then lines the results up with the input
        /// through GetGuids.
        /// </summary>
        Guid[] IDataQuery.GetGuidsFromObjectIds(RepId repId, long[] objIds)
        {
            mLog.Debug("DataQuery.GetGuidsFromObjectIds - implementation needs optimization");

            Dictionary<long, Guid> guidTable = GuidTableQuery.GetGuidTableIndexedById(
                GetOrganizationId(), repId, new List<long>(objIds), mStorageFiles);

            return GetGuids(objIds, guidTable);
        }

        /// <summary>
        /// Item guids come from a dedicated table that is also read through transactions; the
        /// result is aligned with itemIds by GetGuids.
        /// </summary>
        Guid[] IDataQuery.GetItemGuidsFromItemIds(RepId repId, long[] itemIds)
        {
            Dictionary<long, Guid> guidTable = GuidTableQuery.GetItemGuidsIndexedById(
                GetOrganizationId(), repId, itemIds, mStorageFiles, mTransactions);

            return GetGuids(itemIds, guidTable);
        }

        /// <summary>
        /// Revision guids come from their own id-indexed table and are aligned with revIds by
        /// GetGuids.
        /// </summary>
        Guid[] IDataQuery.GetRevisionGuidsFromRevisionIds(RepId repId, long[] revIds)
        {
            Dictionary<long, Guid> guidTable = GuidTableQuery.GetRevisionGuidsIndexedById(
                GetOrganizationId(), repId, revIds, mStorageFiles);

            return GetGuids(revIds, guidTable);
        }

        /// <summary>
        /// The branch is addressed by guid rather than id, as in the other replication calls below.
        /// </summary>
        ReplicatedChangesetInfo IDataQuery.GetFirstChangesetOnBranch(RepId repId, Guid brGuid)
        {
            return BranchQuery.GetFirstChangesetOnBranch(GetOrganizationId(), repId, brGuid,
                mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ReplicatedChangesetInfo[] IDataQuery.GetReplicatedChangesetsOnBranch(RepId repId, Guid brGuid)
        {
            return BranchQuery.GetReplicatedChangesetsOnBranch(GetOrganizationId(), repId,
                brGuid, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        MergeLink[] IDataQuery.GetAllMergeLinks(RepId repId, long brId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Converts the branch guid to an id first. An unknown guid (-1) returns an empty array,
        /// not null, before any merge links are read.
        /// </summary>
        MergeLink[] IDataQuery.GetMergeLinksOnBranch(RepId repId, Guid brGuid)
        {
            uint orgId = GetOrganizationId();

            long brId = BranchQuery.GetBranchIdFromGuid(orgId, repId, brGuid, mStorageFiles);

            if (brId == -1)
                return new MergeLink[0];

            return LinkQuery.GetMergeLinksAffectingBranch(orgId, repId,
                (int)brId, mStorageFiles);
        }

        /// <summary>
        /// Returns the repository's merge links from the given date onward, found from storage
        /// files alone.
        /// </summary>
        MergeLink[] IDataQuery.GetMergeLinksOnRepository(RepId repId, DateTime from)
        {
            return LinkQuery.GetMergeLinksFromDate(GetOrganizationId(), repId, from, mStorageFiles);
        }

        ReplicatedChangesetInfo IDataQuery.GetParentChangesetForBranch(RepId repId, Guid id)
        {
            return ChangesetQuery.GetParentChangesetForBranch(
                GetOrganizationId(), repId, id, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Triggers belong to the organization, so trigger lookups take no repository id.
        /// </summary>
        TriggerInfo[] IDataQuery.GetAllTriggers()
        {
            return TriggerQuery.GetAllTriggers(GetOrganizationId(), mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// Lists the revisions of one item, with its id narrowed to int.
        /// </summary>
        List<RevisionInfo> IDataQuery.GetItemRevisionInfos(RepId repId, long itemId)
        {
            return RevisionQuery.GetItemRevisionInfos(GetOrganizationId(),
                repId, (int) itemId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        TriggerInfo[] IDataQuery.GetTriggers(EnumTriggerType type, EnumTriggerEventType subtype)
        {
            return TriggerQuery.FindTriggersByType(GetOrganizationId(), type,
                subtype, mStorageFiles, mSeidCache);
        }

        TriggerInfo IDataQuery.GetTrigger(EnumTriggerType type,
            EnumTriggerEventType subtype, int position)
        {
            return TriggerQuery.FindTriggerByTypeAndPosition(GetOrganizationId(),
                type, subtype, position, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// The list is non-generic, so each element is unboxed as long in the foreach. An element
        /// boxed as any other type, even int, throws InvalidCastException. The target list is sized
        /// up front to the input count.
        /// </summary>
        List<ReplicationSourceInfo> IDataQuery.GetReplicationSourcesForObjects(
            RepId repId, IList iobjids)
        {
            List<int> intObjIds = new List<int>(iobjids.Count);

            foreach (long id in iobjids)
                intObjIds.Add((int)id);

            return ReplicationSourceQuery.GetReplicationSourcesForObjects(
                GetOrganizationId(), repId, intObjIds, mStorageFiles);
        }

        TriggerInfo IDataQuery.GetTrigger(long triggerId)
        {
            return TriggerQuery.FindTriggerById(
                GetOrganizationId(), (int) triggerId, mStorageFiles, mSeidCache);
        }

        /// <summary>
        /// The next free position for a trigger type and subtype comes from storage.
        /// </summary>
        int IDataQuery.GetNextTriggerPosition(EnumTriggerType type,
            EnumTriggerEventType subtype)
        {
            return TriggerQuery.GetNextTriggerPosition(
                GetOrganizationId(), type, subtype, mStorageFiles);
        }

        /// <summary>
        /// A new retriever is built per call, bound to the current organization, repository and
        /// storage files.
        /// </summary>
        MergeConnectionsData IDataQuery.GetMergeConnections(RepId repId, MergeOptions options)
        {
            MergeConnectionsRetriever mergeConnectionsRetriever =
                new MergeConnectionsRetriever(GetOrganizationId(), repId, mStorageFiles);

            return mergeConnectionsRetriever.GetMergeConnections(options);
        }

        /// <summary>
        /// The result is returned as the helper reports it, widened to long.
        /// </summary>
        long IDataQuery.GetLastChangesetOnBranch(RepId repId, long brId)
        {
            return ChangesetQuery.GetLastChangesetOnBranch(
                GetOrganizationId(), repId, (int)brId, mStorageFiles);
        }

        /// <summary>
        /// Finds the revision at cmpath in the changeset's tree. If there is none (-1), it returns
        /// null without reading any tree.
        /// </summary>
        TreeNode IDataQuery.GetChangesetTree(
            RepId repId, long csetId, bool bIgnoreCase, string cmpath)
        {
            int revId = GetChangesetTreeRevId(repId, (int)csetId, bIgnoreCase, cmpath);

            if (revId == -1)
                return null;

            return TreeReader.Read(GetOrganizationId(), repId, revId, mStorageFiles,
                mSeidCache, mItemNameCache, mChildItemIndexCache, mRevisionIndexCache,
                mTreeCache, mTransactions);
        }

        /// <summary>
        /// Path lookups here are always case-sensitive (false). Entries that resolve to -1 are not
        /// filtered out and reach TreeReader.ReadMany in their original positions.
        /// </summary>
        TreeNode[] IDataQuery.GetChangesetTrees(
            RepId repId, long[] csetIds, string cmpath)
        {
            int[] revIds = new int[csetIds.Length];

            for (int i = 0; i < csetIds.Length; i++)
                revIds[i] = GetChangesetTreeRevId(repId, (int)csetIds[i], false, cmpath);

            return TreeReader.ReadMany(GetOrganizationId(), repId, revIds, mStorageFiles,
                    mSeidCache, mItemNameCache, mChildItemIndexCache, mRevisionIndexCache,
                    mTreeCache, mTransactions);
        }

        /// <summary>
        /// Reads the tree directly from a known revision id, skipping the root and path lookup that
        /// GetChangesetTree performs.
        /// </summary>
        TreeNode IDataQuery.GetChangesetTreeForRevision(RepId repId, long revId)
        {
            return TreeReader.Read(GetOrganizationId(), repId, (int)revId, mStorageFiles,
                mSeidCache, mItemNameCache, mChildItemIndexCache, mRevisionIndexCache,
                mTreeCache, mTransactions);
        }

        int IDataQuery.GetChangesetsCount(RepId repId)
        {
            return ChangesetQuery.GetChangesetsCount(GetOrganizationId(), repId, mStorageFiles);
        }

        /// <summary>
        /// The changeset id is passed as long with no narrowing.
        /// </summary>
        bool IDataQuery.CanDeleteChangeset(RepId repId, long csetId)
        {
            return ChangesetQuery.CanDeleteChangeset(GetOrganizationId(), repId, csetId, mStorageFiles);
        }

        List<BranchHead> IDataQuery.GetBranchesHead(RepId repId)
        {
            return BranchQuery.GetBranchesHead(GetOrganizationId(), repId, mStorageFiles);
        }

        /// <summary>
        /// The overload limits the branch heads to the given branch guids; the one above returns
        /// heads for every branch.
        /// </summary>
        List<BranchHead> IDataQuery.GetBranchesHead(RepId repId, IList<Guid> branches)
        {
            return BranchQuery.GetBranchesHead(
                GetOrganizationId(), repId, branches, mStorageFiles);
        }

        ReplicationSourceInfo IDataQuery.GetReplicationSourceInfo(RepId repId, Guid sourceGuid)
        {
            return ReplicationSourceQuery.GetReplicationSourceInfo(GetOrganizationId(), repId,
                sourceGuid, mStorageFiles);
        }

        ReplicationSourceInfo IDataQuery.GetReplicationSourceInfo(
            RepId repId, string server, string repositoryName)
        {
            return ReplicationSourceQuery.GetReplicationSourceInfo(
                GetOrganizationId(), repId, server, repositoryName, mStorageFiles);
        }

        List<string> IDataQuery.GetReplicationSourceServerNames(RepId repId)
        {
            return ReplicationSourceQuery.GetReplicationSourceServerNames(
                GetOrganizationId(), repId, mStorageFiles);
        }

        List<Guid> IDataQuery.GetExistingCsets(RepId repId, List<Guid> csGuids)
        {
            return ChangesetQuery.GetExistingCsets(GetOrganizationId(), repId,
                csGuids, mStorageFiles);
        }

        /// <summary>
        /// Replication source to leave out when choosing candidates for the given branches.
        /// </summary>
        List<BranchCandidates> IDataQuery.GetBranchesCandidates(
            RepId repId, List<Guid> branches, Guid excludedReplicationSource)
        {
            return BranchQuery.GetBranchesCandidates(GetOrganizationId(), repId,
                branches, excludedReplicationSource, mStorageFiles);
        }

        List<ServerSyncBranchInfo> IDataQuery.GetSyncBranches(RepId repId, List<Guid> brGuids)
        {
            return BranchQuery.GetSyncBranches(GetOrganizationId(), repId,
                brGuids, mBranchNameProvider, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// A null or empty guid list returns null, whereas the object-id overload further down
        /// returns an empty list for the same input.
        /// </summary>
        List<ChangesetInfo> IDataQuery.GetChangesets(RepId repId, List<Guid> csGuids)
        {
            if (csGuids == null || csGuids.Count == 0)
                return null;

            return ChangesetQuery.GetChangesetsByGuids(GetOrganizationId(), repId,
                csGuids, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<NewSyncBranchInfo> IDataQuery.GetNewSyncBranchesInfo(
            RepId repId, List<ServerSyncBranchInfo> branches)
        {
            return BranchQuery.GetNewSyncBranchesInfo(GetOrganizationId(), repId,
                branches, mStorageFiles);
        }

        List<ChangesetInfo> IDataQuery.GetChangesetsWithoutChildrenOnBranch(RepId repId, long brId)
        {
            return ChangesetQuery.GetChangesetsWithoutChildrenOnBranch(GetOrganizationId(),
                repId, (int) brId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Defaults the change type to MergeChangeType.All. The cast to IDataQuery is needed
        /// because the target overload is an explicit interface member.
        /// </summary>
        RevisionMerge[] IDataQuery.GetRevisionMerges(RepId repId, long id, ObjectType type)
        {
            return ((IDataQuery)this).GetRevisionMerges(repId, id, type, MergeChangeType.All);
        }

        /// <summary>
        /// Only ChangeSet, Branch, Item and LinkRealization are handled, each by its own
        /// RevisionMergeQuery method; any other type throws NotSupportedException.
        /// </summary>
        RevisionMerge[] IDataQuery.GetRevisionMerges(
            RepId repId, long id, ObjectType type, MergeChangeType changeType)
        {
            uint orgId = GetOrganizationId();

            if (type == ObjectType.ChangeSet)
            {
                return RevisionMergeQuery.GetRevisionMergesForChangeset(orgId, repId,
                    (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }

            if (type == ObjectType.Branch)
            {
                return RevisionMergeQuery.GetRevisionMergesForBranch(orgId, repId,
                    (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }

            if (type == ObjectType.Item)
            {
                return RevisionMergeQuery.GetRevisionMergesForItem(orgId, repId,
                    (int)id, changeType, mStorageFiles, mSeidCache, mBlobIndexCache);
            }

            if (type == ObjectType.LinkRealization)
            {
                return RevisionMergeQuery.GetRevisionMergesForLinkRealization(
                    orgId, repId, (int)id, changeType, mStorageFiles, mSeidCache,
                    mBlobIndexCache);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Handles the same four types as GetRevisionMerges but reads from storage files alone,
        /// without the seid and blob caches.
        /// </summary>
        List<RevisionMergeData> IDataQuery.GetRevisionMergeDatas(
            RepId repId, long id, ObjectType type, MergeChangeType changeType)
        {
            if (type == ObjectType.ChangeSet)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForCset(GetOrganizationId(),
                    repId, (int)id, changeType, mStorageFiles);
            }

            if (type == ObjectType.Item)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForItem(GetOrganizationId(),
                    repId, (int)id, changeType, mStorageFiles);
            }

            if (type == ObjectType.Branch)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForBranch(GetOrganizationId(),
                    repId, (int)id, changeType, mStorageFiles);
            }

            if (type == ObjectType.LinkRealization)
            {
                return RevisionMergeQuery.GetRevisionMergeDataForLinkRealization(GetOrganizationId(),
                    repId, (int)id, changeType, mStorageFiles);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// A null or empty list returns a new empty list. Ids are collected into a HashSet so that
        /// duplicates are queried once; for example, [7, 7, 9] becomes {7, 9}.
        /// </summary>
        List<ChangesetInfo> IDataQuery.GetChangesets(RepId repId, List<long> objIds)
        {
            if (objIds == null || objIds.Count == 0)
                return new List<ChangesetInfo>();

            HashSet<int> intObjIds = new HashSet<int>();

            foreach (long objId in objIds)
            {
                int intObjId = (int)objId;
                intObjIds.Add(intObjId);
            }

            return ChangesetQuery.GetChangesetsByObjectIds<ChangesetInfo>(GetOrganizationId(),
                repId, intObjIds, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Returns the subset of the given label names that exist in the repository.
        /// </summary>
        List<string> IDataQuery.GetExistingLabelsNames(RepId repId, List<string> names)
        {
            return LabelQuery.GetExistingLabelsNames(GetOrganizationId(),
                repId, names, mStorageFiles);
        }

        List<BranchName> IDataQuery.GetExistingBranchesNames(RepId repId, List<BranchName> names)
        {
            return BranchQuery.GetExistingBranchesNames(GetOrganizationId(),
                repId, names, mStorageFiles);
        }

        bool IDataQuery.BranchExists(RepId repId, long brId)
        {
            return BranchQuery.ExistsBranch(GetOrganizationId(), repId, (int)brId, mStorageFiles);
        }

        bool IDataQuery.ChangesetExists(RepId repId, long csetId)
        {
            return ChangesetQuery.ExistsCsets(GetOrganizationId(), repId, (int)csetId, mStorageFiles);
        }

        SEID IDataQuery.GetChangesetOwner(RepId repId, long csetId)
        {
            return ChangesetQuery.GetChangesetOwner(
                GetOrganizationId(), repId, (int)csetId, mSeidCache, mStorageFiles);
        }

        /// <summary>
        /// The branch id stays long here; the name comes from BranchNameResolver with the shared
        /// provider.
        /// </summary>
        string IDataQuery.GetFullBranchName(RepId repId, long brId)
        {
            return BranchNameResolver.GetFullBranchName(repId, brId, mBranchNameProvider);
        }

        ICollection<long> IDataQuery.GetMoveCandidates(RepId repId, ChangesetInfo csetInfo)
        {
            return ChangesetQuery.GetMoveCandidates(
                GetOrganizationId(), repId, csetInfo, mStorageFiles);
        }

        /// <summary>
        /// Clears only the tree cache of this repository in the current organization; other
        /// repositories and the other caches are left as they are.
        /// </summary>
        void IDataQuery.FlushTreeCache(RepId repId)
        {
            mTreeCache.GetRepositoryTreeCache(
                GetOrganizationId(), repId).Clear();
        }

        List<ChangesetInfo> IDataQuery.GetChangesetsOnBranch(RepId repId, long brId)
        {
            // Passes null as the fourth argument, with the branch id narrowed to int.
            return BranchQuery.GetChangesetsOnBranch(GetOrganizationId(), repId, (int) brId, 
                null, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        /// <summary>
        /// Returns an array aligned with ids by index, using Guid.Empty for ids missing from the
        /// map. For example, ids [5, 9] with map {5: g} give [g, Guid.Empty]. Duplicate ids repeat
        /// their guid, and an empty input gives an empty array.
        /// </summary>
        static Guid[] GetGuids(long[] ids, Dictionary<long, Guid> mappedGuids)
        {
            Guid[] result = new Guid[ids.Length];

            for (int i = 0; i < ids.Length; i++)
            {
                // TryGetValue writes straight into the result slot; on a miss that slot is set to
                // Guid.Empty.
                if (!mappedGuids.TryGetValue(ids[i], out result[i]))
                    result[i] = Guid.Empty;
            }

            return result;
        }

        /// <summary>
        /// Works in two steps. First it gets the changeset's root revision from TreeReader,
        /// returning -1 if there is no valid root. Then it walks cmpath from that root, honouring
        /// bIgnoreCase. The path lookup's result is returned as is, and callers treat -1 as not
        /// found.
        /// </summary>
        int GetChangesetTreeRevId(RepId repId, int csetId, bool bIgnoreCase, string cmpath)
        {
            uint orgId = GetOrganizationId();

            int oneRevId = TreeReader.GetValidRootRevId(orgId, repId,
                csetId, mStorageFiles, mTreeCache, mTransactions);

            if (oneRevId == -1)
                return -1;

            return TreeReader.FindRevisionIdForPath(orgId, repId, oneRevId,
                bIgnoreCase, cmpath, mStorageFiles, mItemNameCache, mChildItemIndexCache);
        }

        /// <summary>
        /// Reads the changes of one merge link, narrowed to int, and is the only RevisionMergeQuery
        /// call that uses the revision index cache.
        /// </summary>
        MergeChange[] IDataQuery.GetMergeLinkChanges(RepId repId, long mergeLinkId)
        {
            return RevisionMergeQuery.GetMergeLinkChanges(GetOrganizationId(), repId,
                (int) mergeLinkId, mStorageFiles, mRevisionIndexCache);
        }

        /// <summary>
        /// Ids are narrowed into a list sized up front to the input count. A null list throws in
        /// the foreach.
        /// </summary>
        HashSet<long> IDataQuery.GetExistingRevisions(RepId repId, IList<long> revIds)
        {
            List<int> intIds = new List<int>(revIds.Count);

            foreach (long id in revIds)
                intIds.Add((int)id);

            return RevisionQuery.GetExistingRevisions(GetOrganizationId(),
                repId, intIds, mStorageFiles, mRevisionIndexCache);
        }

        /// <summary>
        /// Resolves the organization id again on every call instead of caching it, so each query
        /// uses the id the organization source gives at that moment.
        /// </summary>
        uint GetOrganizationId()
        {
            return Organizations.GetOrganizationId(mGetOrganizationId);
        }

        /// <summary>
        /// The fields below are assigned only in the constructor; only mGetOrganizationId is
        /// readonly.
        /// </summary>
        ISequences mSequences;
        StorageFiles mStorageFiles;
        SeidActivator mSeidActivator;
        SeidCache mSeidCache;
        ItemNameCache mItemNameCache;
        ChildItemIndexCache mChildItemIndexCache;
        RevisionIndexCache mRevisionIndexCache;
        BlobIndexCache mBlobIndexCache;
        TreeCache mTreeCache;
        AclIdCache mAclIdCache;
        readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// Declared as IDataProvider but always holds the BranchNameProvider created in the
        /// constructor.
        /// </summary>
        IDataProvider mBranchNameProvider;
        ExplicitTransactions mTransactions;

        /// <summary>
        /// One logger shared by all instances, named "datalayerfs".
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

/*
 * Persists repository metadata (items, revisions, child items, references, merges, changesets,
 * branches and labels) into per-repository files for the current organization. Most save methods
 * follow one path: resolve the organization id, register writing activity, and fill in derived
 * data such as owner seids, GUIDs and comments. When an explicit transaction is open on the
 * repository, they then hand the objects to TransactionWriter and return. Otherwise they write
 * through the type's writer and afterwards update caches and replication-log mappings. Comment
 * text and branch and label names are written before the transaction check, so they reach storage
 * even when the rest is deferred.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Transactions;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    class BlockDataStore : IBlockDataStore
    {
        /// <summary>
        /// The untyped list is copied into a typed one; the foreach casts each element, so an
        /// element that is not an ItemInfo throws InvalidCastException before anything is written.
        /// GUIDs and owners are filled in before the transaction check, so transaction files
        /// receive complete items.
        /// </summary>
        void IBlockDataStore.SaveItems(
            RepId repId,
            IList items,
            long replicationLogId,
            IOperationProgress progress)
        {
            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            List<ItemInfo> itemInfoList = new List<ItemInfo>(items.Count);

            foreach(ItemInfo itemInfo in items)
                itemInfoList.Add(itemInfo);

            AssignMissingGuids(itemInfoList);

            ResolveAndCreateMissingOwners(organizationId, repId, itemInfoList);

            // Inside an explicit transaction only the transaction files are written; the items
            // file, ACL id cache and replication-log mapping are left untouched by this call.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteItems(itemInfoList, mTransactions.Files);
                return;
            }

            ItemWriter.Write(
                itemInfoList,
                mStorageFiles.GetRepositoryItemsFile(organizationId, repId));

            UpdateAclIdCache(organizationId, repId, itemInfoList);

            MapObjectsToReplicationLog(organizationId, repId, itemInfoList, replicationLogId);
        }

        void IBlockDataStore.SaveRevisions(
            RepId repId,
            List<RevisionInfo> revInfos,
            List<RepObjectInfo> referenceRevisions,
            long replicationLogId,
            IOperationProgress progress)
        {
            // An empty list returns before writing activity is registered.
            if (revInfos.Count == 0)
                return;

            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ResolveAndCreateMissingOwners(organizationId, repId, revInfos);

            AssignMissingGuids(revInfos);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteRevisions(revInfos, mTransactions.Files);
                return;
            }

            // Revisions go to an index file and a data file, and the repository's revision index
            // cache is updated with the same entries.
            RevisionWriter.Write(
                revInfos,
                mStorageFiles.GetRepositoryRevisionsIndexFile(organizationId, repId),
                mStorageFiles.GetRepositoryRevisionsDataFile(organizationId, repId),
                mRevisionIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));

            MapObjectsToReplicationLog(organizationId, repId, revInfos, replicationLogId);

            // Usage counters are raised only on the direct-write path. One counts all revisions;
            // the other counts revisions larger than 100 * 1024 * 1024 = 104,857,600 bytes, so a
            // revision of exactly that size is not counted.
            ServerPartialUsage.AddRevisions(
                OrganizationContext.GetCurrentOrganization(),
                repId,
                revInfos.Count);

            ServerPartialUsage.AddFilesOver100Mb(
                OrganizationContext.GetCurrentOrganization(),
                repId,
                revInfos.Where(r => r.Size > 100 * 1024 * 1024).Count());
        }

        /// <summary>
        /// New objects come with an empty GUID; each gets a new one, as the SQL store does, so
        /// replication can tell them apart.
        /// </summary>
        static void AssignMissingGuids<T>(List<T> objs) where T : RepObjectInfo
        {
            foreach (T obj in objs)
            {
                if (obj.GUID == System.Guid.Empty)
                    obj.GUID = System.Guid.NewGuid();
            }
        }

        /// <summary>
        /// There is no explicit-transaction branch here: child items are written straight to
        /// storage through SaveDirectoryChildren.
        /// </summary>
        void IBlockDataStore.SaveChildItems(
            RepId repId,
            List<ChildItem> childitems,
            IOperationProgress progress)
        {
            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            SaveDirectoryChildren(
                organizationId,
                repId,
                childitems,
                mStorageFiles,
                mItemNameCache,
                mChildItemIndexCache);
        }

        /// <summary>
        /// Takes every store as an argument rather than using instance fields. Names missing from
        /// the repository's name cache are appended to the name file first, so that every child's
        /// name is in itemNameCache when WriteChildItems runs. The children are then grouped per
        /// directory revision and written. An empty list returns before the name cache is queried.
        /// </summary>
        internal static void SaveDirectoryChildren(
            uint orgId,
            RepId repId,
            List<ChildItem> childItems,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache)
        {
            if (childItems.Count == 0)
                return;

            // IMPORTANT.
            //
            // ChildItem's id will not be yet set because actually they are mostly new childs to write.
            // All tree ids may have changed.
            //
            // Rather than calculate the ids ahead, it is easier to write them and read them here again 
            // which is clearly not optimal.

            HashSet<string> newNames =
                ChildItemWriter.GetNewNames(childItems, itemNameCache.GetRepositoryCache(orgId, repId));

            // The name file is written only when there are new names. The elapsed time is the
            // difference of two Environment.TickCount readings, so a start of 1500 and an end of
            // 1620 logs 120 ms.
            if (newNames.Count > 0)
            {
                int iSart = System.Environment.TickCount;

                NameWriter.Write(
                    newNames,
                    storageFiles.GetRepositoryItemNameFile(orgId, repId),
                    itemNameCache.GetRepositoryCache(orgId, repId));

                mLog.DebugFormat("Time writing new names {0} ms ({1})",
                    System.Environment.TickCount - iSart, newNames.Count);
            }

            // Groups the flat child list by the directory revision that contains each child, which
            // is the shape WriteChildItems consumes.
            List<ChildItemWriter.RevisionChildren> revisionsWithChilds =
                ChildItemWriter.IndexChildrenByDirRevision(childItems);

            ChildItemWriter.WriteChildItems(
                orgId,
                repId,
                revisionsWithChilds,
                itemNameCache,
                childItemIndexCache,
                storageFiles);
        }

        /// <summary>
        /// Only the object ids are kept, narrowed to int; references with ids 10 and 12 reach the
        /// writer as [10, 12]. An empty list returns before activity is registered.
        /// </summary>
        void IBlockDataStore.FixReferences(
            RepId repId,
            List<RepObjectInfo> references,
            ObjectType type,
            long replicationLogId,
            IOperationProgress progress)
        {
            if (references.Count == 0)
                return;

            List<int> idsToFix = new List<int>();

            foreach (RepObjectInfo referencedObject in references)
                idsToFix.Add((int)referencedObject.Id);

            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteReferencesToFix(idsToFix, mTransactions.Files);
                return;
            }

            ReferenceWriter.Fix(
                idsToFix,
                mStorageFiles.GetRepositoryReferencesFile(organizationId, repId));
        }

        void IBlockDataStore.SaveReferences(
            RepId repId,
            List<DataObjectBase> references,
            IOperationProgress progress)
        {
            if (references.Count == 0)
                return;

            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteReferences(references, mTransactions.Files);
                return;
            }

            ReferenceWriter.Write(
                references,
                mStorageFiles.GetRepositoryReferencesFile(organizationId, repId));
        }

        /// <summary>
        /// Same pattern as FixReferences, but the ids are revision ids whose parent references are
        /// fixed in the revisions data file.
        /// </summary>
        void IBlockDataStore.FixParentRevReferences(
            RepId repId, List<long> references, IOperationProgress progress)
        {
            if (references.Count == 0)
                return;

            List<int> idsToFix = new List<int>(references.Count);

            foreach (long referencedObject in references)
            {
                int objId = (int)referencedObject;
                idsToFix.Add(objId);
            }

            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteParentRevReferencesToFix(
                    idsToFix, mTransactions.Files);
                return;
            }

            RevisionWriter.FixParentReferences(
                idsToFix,
                mStorageFiles.GetRepositoryRevisionsDataFile(organizationId, repId));
        }

        /// <summary>
        /// Builds a map from object id to changeset id. Dictionary.Add throws ArgumentException on
        /// a repeated Id, so duplicates in csetReferences fail the call before activity is
        /// registered or anything is written.
        /// </summary>
        void IBlockDataStore.FixParentCsetReferences(
            RepId repId,
            List<ChangesetInfo> csetReferences,
            IOperationProgress progress)
        {
            if (csetReferences.Count == 0)
                return;

            Dictionary<int, int> idsToFix = new Dictionary<int, int>();

            foreach (ChangesetInfo referencedObject in csetReferences)
                idsToFix.Add((int)referencedObject.Id, (int)referencedObject.ChangesetId);

            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteParentChangesetReferencesToFix(
                    idsToFix, mTransactions.Files);
                return;
            }

            ChangesetWriter.FixParentReferences(
                idsToFix,
                mStorageFiles.GetRepositoryChangesetsFile(organizationId, repId));
        }

        /// <summary>
        /// There is no empty check: an empty list still registers activity and is passed to a
        /// writer.
        /// </summary>
        void IBlockDataStore.SaveRevisionMerges(
            RepId repId,
            IList<RevisionMergeData> revisionmerges)
        {
            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteRevisionMerges(revisionmerges, mTransactions.Files);
                return;
            }

            RevisionMergeWriter.Write(
                revisionmerges,
                mStorageFiles.GetRepositoryRevisionMergesFile(organizationId, repId));
        }

        /// <summary>
        /// Owners are resolved and comments are written for each changeset before the transaction
        /// check. Comment blobs are therefore stored at once, even when the changesets themselves
        /// are deferred to the transaction files.
        /// </summary>
        void IBlockDataStore.SaveChangesets(
            RepId repId,
            List<ChangesetInfo> changesets,
            List<RepObjectInfo> changesetReferences,
            long replicationLogId,
            IOperationProgress progress)
        {
            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ResolveAndCreateMissingOwners(organizationId, repId, changesets);

            WriteComments(organizationId, repId, changesets);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteChangesets(changesets, mTransactions.Files);
                return;
            }

            ChangesetWriter.Write(
                changesets,
                mStorageFiles.GetRepositoryChangesetsFile(organizationId, repId));

            UpdateAclIdCache(organizationId, repId, changesets);

            MapObjectsToReplicationLog(organizationId, repId, changesets, replicationLogId);
        }

        void IBlockDataStore.SaveBranches(
            RepId repId,
            List<BranchInfo> branches,
            long replicationLogId,
            IOperationProgress progress)
        {
            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ResolveAndCreateMissingOwners(organizationId, repId, branches);

            WriteComments(organizationId, repId, branches);

            // Note that b5106, to keep compatibility with "legacy" scm branch name searches
            // it is changed fncWriteBranchDatabaseRepository to write records for each branch 
            // instead of a unique one for all revisions. This is write one name for each branch in the gow file
            List<long> branchNameOffsets = BranchWriter.WriteBranchNames(
                branches,
                mStorageFiles.GetRepositoryBranchNamesFile(organizationId, repId));

            // Branch names were written to the name file before this check, so they persist in
            // both paths. The returned offsets go with the branches to whichever writer runs.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteBranches(branches, branchNameOffsets, mTransactions.Files);
                return;
            }

            BranchWriter.WriteBranches(
                branches,
                branchNameOffsets,
                mStorageFiles.GetRepositoryBranchesFile(organizationId, repId));

            UpdateAclIdCache(organizationId, repId, branches);

            MapObjectsToReplicationLog(organizationId, repId, branches, replicationLogId);
        }

        void IBlockDataStore.SaveLabels(
            RepId repId,
            List<MarkerInfo> labels,
            long replicationLogId,
            IOperationProgress progress)
        {
            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            ResolveAndCreateMissingOwners(organizationId, repId, labels);

            WriteComments(organizationId, repId, labels);

            List<long> labelNames = LabelWriter.WriteLabelNames(
                labels,
                mStorageFiles.GetRepositoryLabelNamesFile(organizationId, repId));

            // As in SaveBranches, label names are already stored, and their offsets accompany the
            // labels into either writer.
            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteLabels(labels, labelNames, mTransactions.Files);
                return;
            }

            LabelWriter.WriteLabels(
                labels,
                labelNames,
                mStorageFiles.GetRepositoryLabelsFile(organizationId, repId));

            UpdateAclIdCache(organizationId, repId, labels);

            MapObjectsToReplicationLog(organizationId, repId, labels, replicationLogId);
        }

        /// <summary>
        /// An empty list returns before activity is registered; otherwise the changeset of each
        /// listed label is updated in place in the labels file.
        /// </summary>
        void IBlockDataStore.UpdateLabeledCsets(
            RepId repId, IList<LabeledCset> labeledCsets, IOperationProgress progress)
        {
            if (labeledCsets.Count == 0)
                return;

            uint organizationId = Organizations.GetOrganizationId(
                mGetOrganizationId);

            RegisterWritingActivity(organizationId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId))
            {
                TransactionWriter.WriteLabeledCsetsToUpdate(labeledCsets, mTransactions.Files);
                return;
            }

            LabelWriter.UpdateLabelChangesets(
                labeledCsets,
                mStorageFiles.GetRepositoryLabelsFile(organizationId, repId));
        }

        /// <summary>
        /// Objects with a null or empty comment are skipped. The id list and the comment list are
        /// filled in step, so index i of one matches index i of the other: ids 5, 6 and 7 with
        /// comments "a", "" and "c" produce [5, 7] and ["a", "c"]. Comments are stored through the
        /// blob index file and cache. If no object has a comment, nothing is written.
        /// </summary>
        void WriteComments<T>(uint orgId, RepId repId, List<T> objects) where T : RepObjectInfo
        {
            List<int> commentedObjectIds = new List<int>();
            List<string> comments = new List<string>();

            foreach (T objectItem in objects)
            {
                RepObjectInfo object_ = (RepObjectInfo)objectItem;

                if (string.IsNullOrEmpty(object_.Comment))
                    continue;

                commentedObjectIds.Add((int)object_.Id);
                comments.Add(object_.Comment);
            }

            if (comments.Count == 0)
                return;

            CommentWriter.WriteComments(
                orgId,
                repId,
                commentedObjectIds,
                comments,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// A new SeidStore is built on each call over the shared sequences, seid cache, activator
        /// and per-organization creation lock. Each object's Owner is mapped to a seid with forced
        /// creation, and the result is stored in FIdOwner.
        /// </summary>
        void ResolveAndCreateMissingOwners<T>(
            uint orgId, RepId repId, List<T> objects)
                where T : RepObjectInfo
        {
            SeidStore store = new SeidStore(
                mSequences,
                mStorageFiles,
                mSeidCache,
                mSeidActivator,
                mSeidCreationLock,
                mGetOrganizationId);

            foreach (T object_ in objects)
            {
                object_.FIdOwner = store.GetOrCreateSeid(
                    orgId, repId, object_.Owner, UserCreationControl.Active.Force);
            }
        }

        /// <summary>
        /// Records each object's ACL id under its object id in the shared ACL cache. It is called
        /// only after a direct write, not on the transaction path.
        /// </summary>
        void UpdateAclIdCache<T>(
            uint orgId, RepId repId, List<T> objectInfoList)
                where T : RepObjectInfo
        {
            foreach(T objectInfo in objectInfoList)
            {
                RepObjectInfo repObjectInfo = (RepObjectInfo)objectInfo;

                mAclIdCAche.UpdateRepositoryObjectAclId(
                orgId, repId, (int)repObjectInfo.Id, (int)repObjectInfo.FIdAcl);
            }
        }

        /// <summary>
        /// A replicationLogId of -1 means there is nothing to map. The method also returns without
        /// writing when the log file has no entry for that id (offset -1). Otherwise every object
        /// id is written as a mapping at the found offset.
        /// </summary>
        void MapObjectsToReplicationLog<T>(
            uint orgId, RepId repId, List<T> objects, long replicationLogId)
                where T : RepObjectInfo
        {
            if (replicationLogId == -1)
                return;

            List<int> mappedIds = new List<int>();

            foreach (T object_ in objects)
            {
                RepObjectInfo replicationDataObject = (RepObjectInfo)object_;

                mappedIds.Add((int)replicationDataObject.Id);
            }

            long replicationLogOffset = ReplicationLogReader.FindReplicationLogOffset(
                (int)replicationLogId,
                mStorageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            if (replicationLogOffset == -1)
                return;
            
            ReplicationLogWriter.WriteReplicationLogMappings(
                mappedIds,
                replicationLogOffset,
                mStorageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));
        }

        /// <summary>
        /// The activity registrar may be null; in that case activity is not tracked.
        /// </summary>
        void RegisterWritingActivity(uint orgId, RepId repId)
        {
            if (mRegisterWritingActivity == null)
                return;

            mRegisterWritingActivity.For(orgId, repId);
        }

        internal BlockDataStore(
            ISequences sequences,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclIdCache aclIdCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            ILockPerOrganization seidCreationLock,
            IGetOrganizationId getOrganizationId,
            RegisterWritingActivity registerWritingActivity)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mTransactions = transactions;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mAclIdCAche = aclIdCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mBlobIndexCache = blobIndexCache;
            mSeidCreationLock = seidCreationLock;
            mGetOrganizationId = getOrganizationId;
            mRegisterWritingActivity = registerWritingActivity;
        }

        /// <summary>
        /// Shared stores and caches, all supplied by the constructor; the organization id is not
        /// stored and is resolved on each call.
        /// </summary>
        readonly StorageFiles mStorageFiles;
        readonly ExplicitTransactions mTransactions;
        readonly ISequences mSequences;
        readonly SeidCache mSeidCache;
        readonly SeidActivator mSeidActivator;
        readonly AclIdCache mAclIdCAche;
        readonly ItemNameCache mItemNameCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly BlobIndexCache mBlobIndexCache;
        readonly ILockPerOrganization mSeidCreationLock;
        readonly IGetOrganizationId mGetOrganizationId;
        readonly RegisterWritingActivity mRegisterWritingActivity;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

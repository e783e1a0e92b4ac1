/*
 * Deletes one changeset and the data tied to it across the repository's storage files and
 * in-memory index caches. DeleteChangeset first does every lookup while all rows are still in
 * place: the changeset row, its revisions, the link realizations that can be deleted, revision
 * merges, move and attribute realizations, index entries, its blob index entry and, if needed, a
 * replacement branch head. Only then does it write. It resets review comments, moves the branch
 * head and removes the changeset row, then cleans each remaining store through a Try helper that
 * logs its own failure so the later stores still get cleaned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using Serializer = DatalayerFs.Serializers;
using Caches = DatalayerFs.Caches;

namespace DatalayerFs.DataQueries
{
    internal static class ChangesetStore
    {
        /// <summary>
        /// Takes both the changeset's object id and its changeset id. The object id keys the
        /// changeset row, link realizations, attribute realizations and the blob entry. The
        /// changeset id keys revisions, the branch head check and review comments. csetParentId is
        /// used only as a fallback head when the changeset heads its branch.
        /// </summary>
        internal static void DeleteChangeset(
            uint orgId,
            RepId repId,
            int csetObjId,
            int csetId,
            int csetBranchId,
            int csetParentId,
            StorageFiles storageFiles,
            Caches.ChildItemIndexCache childItemIndexCache,
            Caches.RevisionIndexCache revisionIndexCache,
            Caches.BlobIndexCache blobIndexCache,
            IDeleteChangesetFileBlobs deleteFileBlobs)
        {
            IMemoryMappedStorageFile changesetFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);
            IMemoryMappedStorageFile linkRealizationsFile =
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId);

            IMemoryMappedStorageFile revisionsFile =
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId);
            IMemoryMappedStorageFile revisionsIdx =
                storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId);
            Caches.ThreadSafeCache<int, long> revIndexCache =
                revisionIndexCache.GetRepositoryCache(orgId, repId);

            IMemoryMappedStorageFile childItemIdx =
                storageFiles.GetRepositoryChildItemIndexFile(orgId, repId);
            IMemoryMappedStorageFile revisionMerges =
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId);

            LockedStorageFile moveRealizationsFile =
                storageFiles.GetRepositoryMoveRealizationsFile(orgId, repId);

            IMemoryMappedStorageFile attributeRealiztionsFile =
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId);

            IMemoryMappedStorageFile blobIndex = storageFiles.GetRepositoryBlobIndexFile(orgId, repId);

            // The row offset is read now because the row is removed only after all the other
            // lookups below have run against the unchanged files.
            long csetOffset = Serializer.ChangesetReader.ReadOffsetByObjectId(
                csetObjId, changesetFile);

            // newHeadId stays -1 when the changeset is not its branch's head, and in that case it
            // is never written.
            bool wasBranchHead = IsBranchHead(orgId, repId, csetId, csetBranchId, storageFiles);
            int newHeadId = !wasBranchHead ?
                -1 : GetNewBranchHead(
                    csetId, csetParentId,
                    ChangesetQuery.GetAllBranchChangesets(orgId, repId, csetBranchId, storageFiles));

            // Only the ids this query reports as deletable are taken, and the same id list later
            // selects the revision merges to remove.
            List<int> linkRealIds =
                LinkQuery.GetDeletableLinkRealizationIds(orgId, repId, csetObjId, storageFiles);

            List<long> linkRealOffsets = Serializer.LinkRealizationReader.ReadOffsets(
                linkRealIds, linkRealizationsFile);

            List<Serializer.RevisionRow> revs = Serializer.RevisionReader.Read(
                new FindConditions.FindByRevisionChangesetId(csetId), revisionsFile);

            // One id set serves as the key for the revision data, revision index, child item index
            // and move realization lookups, and later for removing entries from the caches.
            HashSet<int> revIds = BuildRevisionsIdsHash(revs);

            // Resolves data offsets through the revision index cache, or by scanning the data file
            // when the cache misses any of the revisions.
            List<long> revDataToRemove = GetRevisionDataOffsets(
                revs, revIds, revIndexCache, revisionsFile);
            List<long> revIndexOffsets = Serializer.RevisionReader.ReadIndexOffsets(
                revIds, revisionsIdx);

            // The usage counters drop by the number of revisions and by how many are at least
            // 104857600 bytes (100 × 1024 × 1024). For example, 5 revisions of which 2 are that
            // large remove 5 and 2.
            ServerPartialUsage.RemoveRevisions(OrganizationContext.GetCurrentOrganization(), repId, revs.Count);
            ServerPartialUsage.RemoveFilesOver100Mb(OrganizationContext.GetCurrentOrganization(), repId,
                revs.Where(r => r.Size >= 104857600).Count());

            List<long> revIdOffsetEntryOffsets = Serializer.IdOffsetIndexReader.FindIdOffsetEntryOffsets(
                revIds, childItemIdx);

            List<long> revMergesOffsets = Serializer.RevisionMergeReader.ReadOffsets(
                new FindConditions.FindByRevisionMergeLinkRealizationIds(linkRealIds),
                revisionMerges);

            // Move realizations are matched when any of the changeset's revision ids appears as
            // their source or destination.
            List<long> moveRealOffsets = Serializer.MoveRealizationReader.ReadOffsets(
                new FindConditions.FindByMoveRealizationSrcOrDstIds(revIds), moveRealizationsFile);


            List<long> attributeRealObjOffsets = Serializer.AttributeRealizationReader.FindAttributeRealizationOffsets(
                new FindConditions.FindByAttributeRealizationSourceId(csetObjId), attributeRealiztionsFile);

            // The changeset's object id is the only key looked up in the blob index.
            HashSet<int> blobIds = new HashSet<int>();
            blobIds.Add(csetObjId);
            List<long> blobOffset = Serializer.BlobReader.ReadOffsetsFromIndexByObjectId(
                blobIds, blobIndex);

            HashSet<int> revFileIds = BuildFileRevisionsIdsHash(revs);

            // Writing starts here. The review comment reset, head update and changeset removal are
            // not wrapped in try blocks, so a failure in any of them propagates and none of the
            // cleanup after them runs.
            Serializer.ReviewCommentWriter.ResetAppliedInChangesetId(
                csetId, storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            if (wasBranchHead)
                Serializer.BranchWriter.UpdateBranchHead(
                    csetBranchId, newHeadId, storageFiles.GetRepositoryBranchesFile(orgId, repId));

            Serializer.ObjectRemover.Delete(csetOffset, changesetFile);

            // From here each step catches and logs its own exception, so one failing store leaves
            // its rows in place without stopping the rest.
            TryDeleteObjects(revMergesOffsets, revisionMerges, "revisionmerges", csetId);
            TryDeleteObjects(linkRealOffsets, linkRealizationsFile, "linkrealizations", csetId);

            TryDeleteMoveRealizations(moveRealizationsFile, moveRealOffsets, csetId);

            // Revision ids leave the revision index cache before the index and data records that
            // those cache entries point at are removed.
            TryDeleteIdsFromIndexCache(revIds, revIndexCache, "revision index", csetId);

            TryDeleteObjects(revIndexOffsets, revisionsIdx, "revisions index", csetId);

            TryDeleteObjects(revDataToRemove, revisionsFile, "revisions", csetId);

            // The child item cache is taken with GetRepositoryCacheToUpdate and may be null, which
            // TryDeleteIdsFromIndexCache skips.
            TryDeleteIdsFromIndexCache(
                revIds, childItemIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                "childItem index", csetId);

            TryDeleteObjects(revIdOffsetEntryOffsets, childItemIdx, "childItem index", csetId);

            TryDeleteObjects(attributeRealObjOffsets, attributeRealiztionsFile, "attributerealizations", csetId);

            TryDeleteBlobsFromCache(
                blobIds, blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId), csetId);

            TryDeleteObjects(blobOffset, blobIndex, "blobs", csetId);

            // File blobs are deleted last, keyed by the revision ids whose Type is not 0.
            deleteFileBlobs.TryDelete(orgId, repId, revFileIds, csetId);
        }

        /// <summary>
        /// Collects the ids of revisions whose Type is not 0. Rows with Type 0 never reach the file
        /// blob deletion.
        /// </summary>
        static HashSet<int> BuildFileRevisionsIdsHash(List<Serializer.RevisionRow> csetRevs)
        {
            HashSet<int> result = new HashSet<int>();
            foreach (Serializer.RevisionRow rev in csetRevs)
            {
                if (rev.Type == 0)
                    continue;
                result.Add(rev.Id);
            }
            return result;
        }

        static void TryDeleteBlobsFromCache(HashSet<int> blobObjectIds,
            Caches.ThreadSafeCache<DataRequest, long> indexCache, int csetId)
        {
            try
            {
                Serializer.BlobWriter.DeleteFromCache(blobObjectIds, indexCache);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Blob index cache cannot be cleaned when the changeset {0} was deleted." +
                    "Error: {1}",
                    csetId, ex.Message);
            }
        }

        /// <summary>
        /// Kept apart from TryDeleteObjects because the move realizations file is a
        /// LockedStorageFile rather than an IMemoryMappedStorageFile.
        /// </summary>
        static void TryDeleteMoveRealizations(LockedStorageFile moveRealizationsFile, List<long> moveRealOffsets, int csetId)
        {
            try { Serializer.ObjectRemover.DeleteMany(moveRealOffsets, moveRealizationsFile); }
            catch (Exception ex)
            {
                mLog.ErrorFormat("moverealizations cannot be deleted when " +
                    "the changeset {0} was deleted." +
                    "Error: {1}", csetId, ex.Message);
            }
        }

        static void TryDeleteObjects(List<long> offsets,
            IMemoryMappedStorageFile file, string objectName, int csetId)
        {
            try { Serializer.ObjectRemover.DeleteMany(offsets, file); }
            catch (Exception ex)
            {
                mLog.ErrorFormat("{0} cannot be deleted when the changeset {1} was deleted. " +
                    "Error: {2}", objectName, csetId, ex.Message);
            }
        }

        /// <summary>
        /// A null cache means there is nothing to clean. If Remove throws partway through, the ids
        /// not yet visited stay cached and the error is only logged.
        /// </summary>
        static void TryDeleteIdsFromIndexCache(HashSet<int> ids,
            Caches.ThreadSafeCache<int, long> indexCache, string cacheName, int csetId)
        {
            try
            {
                if (indexCache == null)
                    return;

                foreach (int revId in ids)
                    indexCache.Remove(revId);

            }
            catch (Exception ex) 
            {
                mLog.ErrorFormat("'{0}' cache cannot be cleaned " +
                    "when the changeset {1} was deleted. Error: {2}", 
                    cacheName, csetId, ex.Message);
            }
        }

        /// <summary>
        /// Takes offsets from the cache while every revision hits. A single miss throws away the
        /// partial list and scans the data file for all ids. For example, 3 revisions with 2 hits
        /// and 1 miss lead to a file read for all 3.
        /// </summary>
        static List<long> GetRevisionDataOffsets(
            List<Serializer.RevisionRow> revs, HashSet<int> revIds,
            Caches.ThreadSafeCache<int, long> revIndexCache,
            IMemoryMappedStorageFile revDataFile)
        {
            List<long> result = new List<long>(revs.Count);

            bool mustCheckRevisionsFile = false;
            foreach(Serializer.RevisionRow rev in revs)
            {
                long offset;
                if (!revIndexCache.TryGet(rev.Id, out offset))
                {
                    mustCheckRevisionsFile = true;
                    mLog.WarnFormat("The offset of the revisions {0} cannot be found on " +
                        "the index. The index will not be used to delete the revisions.", rev.Id);
                    continue;
                }
                result.Add(offset);
            }

            // The result has one offset per revision only when the cache hit for every one of
            // them.
            if (!mustCheckRevisionsFile)
                return result;

            return Serializer.RevisionReader.ReadRevisionOffsetsByObjectId(
                revIds, revDataFile);
        }

        static HashSet<int> BuildRevisionsIdsHash(List<Serializer.RevisionRow> csetRevs)
        {
            HashSet<int> result = new HashSet<int>();
            foreach(Serializer.RevisionRow rev in csetRevs)
                result.Add(rev.Id);
            return result;
        }

        /// <summary>
        /// Returns false for a negative branch id, for a branch row that is not found, and when the
        /// branch records another changeset as its head.
        /// </summary>
        static bool IsBranchHead(
            uint orgId,
            RepId repId,
            int csetId,
            int csetBranchId,
            StorageFiles storageFiles)
        {
            if (csetBranchId < 0)
                return false;

            Serializer.BranchRow br = Serializer.BranchReader.ReadFirst(
                new FindConditions.FindByBranchId(csetBranchId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));
            return !Serializer.BranchRow.IsEmpty(ref br) && br.ChangesetId == csetId;
        }

        /// <summary>
        /// Picks the branch's next head. For a branch 1←2←3 where head 3 is deleted, the only
        /// childless changeset left is 2, so 2 wins. With no candidates the old head's parent is
        /// used, even if it lies on another branch. With several candidates the parent wins if it
        /// is among them, otherwise the newest by TimeStamp does.
        /// </summary>
        static int GetNewBranchHead(int headId, int headParentId,
            List<Serializer.ChangesetRow> brCsets)
        {
            List<Serializer.ChangesetRow> csetsWithoutChildren = GetChangesetWithoutChildrenAfterDeleteHead(
                brCsets, headId);

            if (csetsWithoutChildren.Count == 0)
                return headParentId;

            if (csetsWithoutChildren.Count == 1)
                return csetsWithoutChildren[0].ChangesetId;

            if (IsParentContainedInCsetsCandidates(headParentId, csetsWithoutChildren))
                return headParentId;

            csetsWithoutChildren.Sort(new ChangesetDateComparer());
            // The comparer sorts ascending, so the last element has the latest TimeStamp.
            return csetsWithoutChildren[csetsWithoutChildren.Count - 1].ChangesetId;
        }

        /// <summary>
        /// Excludes the head and ignores its parent link. The head's parent therefore counts as
        /// childless when the head was its only child, which makes it a candidate.
        /// </summary>
        static List<Serializer.ChangesetRow> GetChangesetWithoutChildrenAfterDeleteHead(
            List<Serializer.ChangesetRow> brCsets, int headId)
        {
            HashSet<int> childrenIds = new HashSet<int>();
            foreach (Serializer.ChangesetRow cset in brCsets)
                if (cset.ChangesetId != headId)
                    childrenIds.Add(cset.ParentId);

            List<Serializer.ChangesetRow> result = new List<Serializer.ChangesetRow>();
            foreach (Serializer.ChangesetRow cset in brCsets)
                if (cset.ChangesetId != headId && !childrenIds.Contains(cset.ChangesetId))
                    result.Add(cset);
            return result;
        }

        /// <summary>
        /// A plain linear scan, because the candidate list holds only the branch's childless
        /// changesets.
        /// </summary>
        static bool IsParentContainedInCsetsCandidates(
            long headParentId,
            IList<Serializer.ChangesetRow> csetsWithoutChildren)
        {
            foreach (Serializer.ChangesetRow cset in csetsWithoutChildren)
                if (cset.ChangesetId == headParentId)
                    return true;
            return false;
        }

        /// <summary>
        /// Orders by TimeStamp alone, so equal timestamps keep no defined order.
        /// </summary>
        class ChangesetDateComparer : IComparer<Serializer.ChangesetRow>
        {
            public int Compare(Serializer.ChangesetRow x, Serializer.ChangesetRow y)
            {
                return x.TimeStamp.CompareTo(y.TimeStamp);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

/*
 * Looks up revision rows in a repository's revisions data file and turns them into RevisionInfo
 * objects or id collections. Rows are found by guid, by item, by item and changeset, by a generic
 * condition, or by branch or changeset predicates. Lookups by revision id go through a
 * per-repository cache that maps each id to its row index in the file. Converted rows are filled
 * in with changeset data by RevisionChangesetReader, and an empty row becomes a null entry so the
 * results stay aligned with their input.
 */
using System;
using System.Collections.Generic;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;
using Codice.CM.Common;
using DatalayerFs.Caches;

namespace DatalayerFs.DataQueries
{
    internal static class RevisionQuery
    {
        /// <summary>
        /// Returns -1 when no row has the guid. Otherwise it returns the row id, widened to long.
        /// </summary>
        internal static long GetRevisionIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            RevisionRow revisionRow = RevisionReader.ReadFirst(
                new FindByRevisionGuid(guid), storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            if (RevisionRow.IsEmpty(ref revisionRow))
                return -1L;

            return revisionRow.Id;
        }

        /// <summary>
        /// The result has one entry per requested id, in the same order. An entry is null when its
        /// row reads back empty, such as an id missing from the index cache. True is passed as
        /// bLeaveIncompleteAsNull.
        /// </summary>
        internal static List<RevisionInfo> GetRevisionInfos(
            uint orgId,
            RepId repId,
            List<int> revIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            RevisionRow[] revisions = GetRevisions(orgId, repId, revIds, storageFiles, revisionIndexCache);

            return BuildRevisionInfos(orgId, repId, revisions, storageFiles, seidCache, true);
        }

        /// <summary>
        /// Same conversion as GetRevisionInfos, except that changeset data is read together with
        /// comments, which is why this path needs the blob index cache.
        /// </summary>
        internal static List<RevisionInfo> GetItemRevisionInfos(
            uint orgId,
            RepId repId,
            int itemId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                new FindByRevisionItemId(itemId, false),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            return BuildRevisionInfosWithComments(orgId, repId, revisions, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Each predicate of the generic condition becomes a revision find condition. The combined
        /// condition may then be wrapped twice: first by the return-parent condition, then by the
        /// not-in-shelve condition, so the shelve check applies to the parent-wrapped result.
        /// </summary>
        internal static List<RevisionInfo> FindRevisions(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            IFindCondition<RevisionRow> condition = GenericConditionBuilder<RevisionRow>.BuildFindCondition(
                genericCondition,
                (Predicate predicate) => RevisionFindConditionBuilder.BuildFromPredicate(
                    orgId,
                    repId,
                    predicate,
                    storageFiles,
                    blobIndexCache));

            if (RevisionFindConditionBuilder.ContainsReturnParentCondition(genericCondition))
            {
                condition = FindReturnRevisionParent.Build(orgId, repId, condition, storageFiles);
            }

            if (RevisionFindConditionBuilder.NeedNotInShelveCondition(genericCondition))
            {
                condition = RevisionFindConditionBuilder.AddRevisionNotInShelveCondition(condition);
            }
            
            List<RevisionRow> revisions = RevisionReader.Read(condition,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            return BuildRevisionInfos(orgId, repId, revisions, storageFiles, seidCache, false);
        }

        /// <summary>
        /// Returns Guid.Empty for an id that is not in the index cache. Otherwise it reads the
        /// single row at the cached index, with no search through the file.
        /// </summary>
        internal static Guid GetRevisionGuidFromId(
            uint orgId,
            RepId repId,
            int revId,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            ThreadSafeCache<int, long> cache = revisionIndexCache.GetRepositoryCache(orgId, repId);

            if (!cache.TryGet(revId, out long index))
                return Guid.Empty;

            RevisionRow revisionRow = RevisionReader.ReadFromIndex(
                index, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
            return RevisionRow.GetGuid(ref revisionRow);
        }

        /// <summary>
        /// Returns null when the item has no revision in that changeset. Otherwise the one row is
        /// wrapped in a list so the shared builder can be reused, and the builder's first entry is
        /// returned as is.
        /// </summary>
        internal static RevisionInfo GetRevisionInfoForItemAndChangeset(
            uint orgId,
            RepId repId,
            int itemId,
            int csetId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            RevisionRow revision = RevisionReader.ReadFirst(
                new FindByRevisionItemAndChangesetId(itemId, csetId),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            if (RevisionRow.IsEmpty(ref revision))
                return null;

            List<RevisionRow> revList = new List<RevisionRow>();
            revList.Add(revision);

            return BuildRevisionInfos(orgId, repId, revList, storageFiles, seidCache, true)[0];
        }

        /// <summary>
        /// The branch predicate is turned into a revision condition by FindByRevisionBranch, which
        /// also gets the storage files; the matching ids are returned as a set.
        /// </summary>
        internal static HashSet<int> FindRevisionIdsForBranch(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<RevisionRow> condition = FindByRevisionBranch.Build(
                orgId, repId, brIdCondition, storageFiles);

            return FindRevisionIdsForCondition(orgId, repId, condition, storageFiles);
        }

        /// <summary>
        /// Matches rows whose changeset id satisfies the predicate and returns their ids as a set.
        /// </summary>
        internal static HashSet<int> FindRevisionIdsForChangeset(
            uint orgId,
            RepId repId,
            Func<int, bool> csetIdCondition,
            StorageFiles storageFiles)
        {
            FindByRevisionChangesetIdCondition condition = new FindByRevisionChangesetIdCondition(csetIdCondition);
            return FindRevisionIdsForCondition(orgId, repId, condition, storageFiles);
        }

        /// <summary>
        /// Only ids whose rows read back non-empty appear in the result. Using the indexer means a
        /// revision listed twice cannot throw.
        /// </summary>
        internal static Dictionary<int, int> GetItemIdByRevId(
            uint orgId,
            RepId repId,
            HashSet<int> revIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            RevisionRow[] revisions = GetRevisions(orgId, repId, revIds, storageFiles, revisionIndexCache);

            Dictionary<int, int> result = new Dictionary<int, int>();
            for (int i = 0; i < revisions.Length; i++)
            {
                RevisionRow row = revisions[i];
                if (RevisionRow.IsEmpty(ref row))
                    continue;

                result[row.Id] = row.ItemId;
            }

            return result;
        }

        /// <summary>
        /// Returns, widened to long, the requested ids whose rows exist. Ids missing from the cache
        /// or read back empty are left out.
        /// </summary>
        internal static HashSet<long> GetExistingRevisions(
            uint orgId,
            RepId repId,
            List<int> revIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            RevisionRow[] revisions = GetRevisions(orgId, repId, revIds, storageFiles, revisionIndexCache);

            HashSet<long> existingRevs = new HashSet<long>();
            for (int i = 0; i < revisions.Length; i++)
            {
                RevisionRow row = revisions[i];
                if (RevisionRow.IsEmpty(ref row))
                    continue;

                existingRevs.Add(row.Id);
            }

            return existingRevs;
        }

        /// <summary>
        /// Converts each id into a row index through the cache. A cache miss records -1, so the
        /// index list keeps one entry per id in input order. Callers treat the empty rows that come
        /// back as missing revisions.
        /// </summary>
        static RevisionRow[] GetRevisions(
            uint orgId,
            RepId repId,
            ICollection<int> revIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            ThreadSafeCache<int, long> cache = revisionIndexCache.GetRepositoryCache(orgId, repId);
            var indexes = new List<long>(revIds.Count);

            foreach (int revId in revIds)
            {
                if (!cache.TryGet(revId, out long index))
                {
                    index = -1;
                }
                indexes.Add(index);
            }

            return RevisionReader.ReadFromIndexes(indexes,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
        }

        static HashSet<int> FindRevisionIdsForCondition(
            uint orgId,
            RepId repId,
            IFindCondition<RevisionRow> condition,
            StorageFiles storageFiles)
        {
            List<RevisionRow> revisionList = RevisionReader.Read(condition,
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            HashSet<int> revIds = new HashSet<int>();
            foreach (RevisionRow rev in revisionList)
                revIds.Add(rev.Id);

            return revIds;
        }

        /// <summary>
        /// Builds the RevisionInfo list first and lets RevisionChangesetReader add changeset data
        /// to the same list. The flag is passed through unchanged, so null entries for empty rows
        /// stay in place.
        /// </summary>
        static List<RevisionInfo> BuildRevisionInfos(
            uint orgId,
            RepId repId,
            IList<RevisionRow> revisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            bool bLeaveIncompleteAsNull)
        {
            List<RevisionInfo> revInfoList = BuildRevisionInfoList(repId, revisions);

            RevisionChangesetReader.ReadRevisionChangesetInfo(
                orgId,
                repId,
                revInfoList,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId),
                seidCache,
                bLeaveIncompleteAsNull);

            return revInfoList;
        }

        static List<RevisionInfo> BuildRevisionInfosWithComments(
            uint orgId,
            RepId repId,
            IList<RevisionRow> revisions,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionInfo> revInfoList = BuildRevisionInfoList(repId, revisions);

            RevisionChangesetReader.ReadRevisionChangesetInfoWithComments(
                orgId, repId, revInfoList, storageFiles, seidCache, blobIndexCache);

            return revInfoList;
        }

        /// <summary>
        /// Marked unsafe because the hash is a fixed-size buffer inside the row, passed to
        /// RevisionHash by pointer. A parent id below -1 is clamped to -1: for example, -5 becomes
        /// -1, while -1 and non-negative ids are kept. An empty row adds null so the positions
        /// match the input.
        /// </summary>
        static unsafe List<RevisionInfo> BuildRevisionInfoList(
            RepId repId,
            IList<RevisionRow> revisions)
        {
            List<RevisionInfo> revInfoList = new List<RevisionInfo>();

            // Assigned again for every non-empty row before use, so no hash carries over from one
            // revision to the next.
            string hash = string.Empty;

            for (int i = 0; i < revisions.Count; i++)
            {
                RevisionRow row = revisions[i];

                if (RevisionRow.IsEmpty(ref row))
                {
                    revInfoList.Add(null);
                    continue;
                }

                hash = RevisionHash.GetHashFromPByte(&row.Hash.FixedElementField);

                revInfoList.Add(
                    new RevisionInfo()
                    {
                        Id = row.Id,
                        ParentId = (row.ParentId < -1) ? -1 : row.ParentId,
                        RepId = repId,
                        Changeset = row.ChangesetId,
                        ItemId = row.ItemId,
                        Size = row.Size,
                        Hash = hash,
                        Type = (EnumRevisionType)row.Type,
                        GUID = RevisionRow.GetGuid(ref row)
                    });
            }

            return revInfoList;
        }
    }
}

/*
 * Builds the history of one item as a flat array: one entry per revision of the item, followed by
 * one entry per distinct branch those revisions belong to. Revisions come from RevisionQuery. Each
 * branch entry combines a full name from BranchNameResolver, a comment read through the blob index
 * cache and the row from the branches file, all keyed by one ordered list of branch ids. An item
 * with no revisions yields null rather than an empty array.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using Caches = DatalayerFs.Caches;
using Finders = DatalayerFs.FindConditions;
using Serializers = DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class HistoryQuery
    {
        internal static HistoryBase[] GetRevisionHistory(
            uint orgId,
            RepId repId,
            int itemId,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache,
            Caches.BlobIndexCache blobIndexCache)
        {
            List<HistoryRevision> hrevisions =
                FindRevisions(orgId, repId, itemId, storageFiles, seidCache, blobIndexCache);

            // Callers receive null here, not an empty array, and branches are not queried at all.
            if (hrevisions.Count == 0)
                return null;

            List<HistoryBranch> hbranches =
                FindBranches(orgId, repId, hrevisions, branchNameProvider, storageFiles,
                    seidCache, blobIndexCache);
            // Revisions take indexes 0 to n-1 and branches follow them. For example, 3 revisions
            // and 2 branches give revisions at 0–2 and branches at 3–4.
            HistoryBase[] result = new HistoryBase[hrevisions.Count + hbranches.Count];

            for (int i = 0; i < hrevisions.Count; i++)
                result[i] = hrevisions[i];
            for (int i = 0; i < hbranches.Count; i++)
                result[hrevisions.Count + i] = hbranches[i];
            return result;
        }

        static List<HistoryRevision> FindRevisions(
            uint orgId,
            RepId repId,
            int itemId,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache,
            Caches.BlobIndexCache blobIndexCache)
        {
            List<RevisionInfo> itemRevisions =
                RevisionQuery.GetItemRevisionInfos(orgId, repId, itemId, storageFiles, seidCache, blobIndexCache);

            List<HistoryRevision> result = new List<HistoryRevision>(itemRevisions.Count);
            foreach(RevisionInfo revInfo in itemRevisions)
            {
                result.Add(BuildHistoryRevision(revInfo));
            }
            return result;
        }

        static HistoryRevision BuildHistoryRevision(RevisionInfo revInfo)
        {
            HistoryRevision result = new HistoryRevision();

            result.Id = revInfo.Id;
            result.RepId = revInfo.RepId;
            result.Owner = revInfo.Owner;
            result.UtcTimeStamp = revInfo.UtcTimeStamp;
            // Parent ids below -1 are clamped, so -5 becomes -1 while -1 and non-negative ids pass
            // through unchanged.
            result.ParentRevisionId = revInfo.ParentId < -1 ? -1 : revInfo.ParentId;
            result.Hash = revInfo.Hash;
            result.Size = revInfo.Size;
            result.BranchId = revInfo.BranchId;
            result.ChangeSet = revInfo.Changeset;
            result.IType = (int)revInfo.Type;
            result.Comment = revInfo.Comment;
            // Entries get an empty name rather than null.
            result.Name = string.Empty;

            return result;
        }

        static List<HistoryBranch> FindBranches(
            uint orgId,
            RepId repId,
            List<HistoryRevision> revisions,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            Caches.SeidCache seidCache,
            Caches.BlobIndexCache blobIndexCache)
        {
            // Keeps distinct branch ids in the order they first appear. GetBranchComments pairs
            // comments with these ids by position, so the order matters.
            List<long> brIds = new List<long>();
            foreach (HistoryRevision rev in revisions)
                if (!brIds.Contains(rev.BranchId))
                    brIds.Add(rev.BranchId);

            Dictionary<long, string> brNames =
                BranchNameResolver.GetFullBranchNamesByBrId(repId, brIds, branchNameProvider);
            Dictionary<long, string> brComments =
                GetBranchComments(orgId, repId, brIds, storageFiles, blobIndexCache);

            List<Serializers.BranchRow> branches = Serializers.BranchReader.Read(
                new Finders.FindByBranchIds(brIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            Dictionary<long, Serializers.BranchRow> branchesById =
                new Dictionary<long, Serializers.BranchRow>(branches.Count);
            foreach (Serializers.BranchRow br in branches)
                branchesById[br.Id] = br;

            List<HistoryBranch> result = new List<HistoryBranch>(brIds.Count);
            foreach (long brLongId in brIds)
            {
                HistoryBranch cmBranch = new HistoryBranch();

                cmBranch.Id = brLongId;
                // A branch that the resolver does not return is left with a null Name.
                brNames.TryGetValue(brLongId, out cmBranch.Name);
                cmBranch.RepId = repId;
                // The plain indexer relies on GetBranchComments having stored a comment for every
                // id in brIds.
                cmBranch.Comment = brComments[brLongId];

                // Every branch id must have a row in the branches file, otherwise this indexer
                // throws KeyNotFoundException.
                Serializers.BranchRow br = branchesById[brLongId];
                cmBranch.Owner = seidCache.GetRepositorySeid(orgId, repId, br.OwnerId);
                // The stored timestamp is used directly as DateTime ticks.
                cmBranch.UtcTimeStamp = new System.DateTime(br.Timestamp);
                cmBranch.ParentBranchId = br.ParentId;
                cmBranch.FIdOwner = br.OwnerId;
                cmBranch.FIdAcl = br.AclId;
                cmBranch.GUID = Serializers.BranchRow.GetGuid(ref br);

                result.Add(cmBranch);
            }
            return result;
        }

        static Dictionary<long, string> GetBranchComments(
            uint orgId, RepId repId,
            List<long> brLongIds,
            StorageFiles storageFiles,
            Caches.BlobIndexCache blobIndexCache)
        {
            // CommentReader takes int ids, so each long branch id is narrowed with a cast.
            List<int> brIntIds = new List<int>(brLongIds.Count);
            foreach (long brLongId in brLongIds)
                brIntIds.Add((int)brLongId);

            List<string> brComments = Serializers.CommentReader.ReadComments(
                orgId, repId,
                brIntIds,
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);

            Dictionary<long, string> commentsByBranchId = new Dictionary<long, string>(
                brComments.Count);
            // Pairs comments with ids by position. ReadComments must return a comment for each id,
            // in the same order, or this index goes out of range.
            for (int i = 0; i < brLongIds.Count; i++)
                commentsByBranchId[brLongIds[i]] = brComments[i];

            return commentsByBranchId;
        }
    }
}

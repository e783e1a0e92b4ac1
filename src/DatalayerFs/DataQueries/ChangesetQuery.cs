/*
 * Reads changeset rows from a repository's memory-mapped changesets file and turns them into
 * ChangesetInfo objects or subclasses, with owner SEIDs and comments attached. Most queries follow
 * one path: build a find condition, read the matching rows with ChangesetReader, then pass them
 * through BuildChangesetInfoList or BuildChangesetInfo, which fetch comments by object id and
 * owners through SeidCache. Rows carry two numbering schemes: Id is the object id used for
 * comments and link realizations, while ChangesetId is the changeset number that ParentId and
 * branch heads refer to. Other helpers answer yes/no questions, map GUIDs to ids, and follow
 * parent links to find heads, a branch's starting changeset or descendants to move.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Transactions;

using Codice.CM.Data;
using BranchReader = DatalayerFs.Serializers.BranchReader;
using ChangesetReader = DatalayerFs.Serializers.ChangesetReader;
using LabelReader = DatalayerFs.Serializers.LabelReader;
using LinkRealizationReader = DatalayerFs.Serializers.LinkRealizationReader;

namespace DatalayerFs.DataQueries
{
    internal static class ChangesetQuery
    {
        /// <summary>
        /// Looks up a changeset by its changeset number, first in the repository file. If the row
        /// is absent there and the repository has an explicit transaction open, it looks in the
        /// transaction files. Returns null when the row is missing and no explicit transaction
        /// applies.
        /// </summary>
        internal static ChangesetInfo FindChangesetByNumber(
            uint orgId,
            RepId repId,
            int csetId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions)
        {
            FindByChangesetId condition = new FindByChangesetId(csetId);

            ChangesetRow cset = ChangesetReader.ReadFirst(
                condition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref cset))
            {
                if (!transactions.IsExplicitTransactionOnRep(repId))
                    return null;
                    
                // A row not found in the repository file may exist only in the transaction's
                // files, so the same condition is run against them.
                cset = TransactionReader.ReadChangeset(condition, transactions.Files);
            }

            // The owner and the comment are resolved separately. The owner id maps to a SEID
            // through the cache, and the comment is fetched by object id (Id), not by changeset
            // number.
            SEID owner = seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId);
            string comment = GetComment(orgId, repId, cset.Id, storageFiles, blobIndexCache);
            return BuildChangesetInfo(repId, ref cset, owner, comment);
        }

        /// <summary>
        /// Resolves several changeset numbers with one read of the changesets file. Each long
        /// number is cast to int before it goes into the condition.
        /// </summary>
        internal static List<ChangesetInfo> FindChangesetsByNumber(
            uint orgId,
            RepId repId,
            ICollection<long> csNumbers,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> csetIds = new List<int>(csNumbers.Count);

            foreach (long csNumber in csNumbers)
            {
                csetIds.Add((int)csNumber);
            }

            FindByChangesetIds condition = new FindByChangesetIds(csetIds);

            List<ChangesetRow> csets = ChangesetReader.Read(
                condition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<ChangesetInfo> changesetInfoCollection = BuildChangesetInfoList<ChangesetInfo>(
                orgId,
                repId,
                csets,
                storageFiles,
                seidCache,
                blobIndexCache);

            // Indexes the built objects by changeset number so the output can follow the caller's
            // order. Add throws if two rows carry the same number.
            Dictionary<long, ChangesetInfo> changesetMap =
                new Dictionary<long, ChangesetInfo>(changesetInfoCollection.Count);
            foreach (ChangesetInfo changeset in changesetInfoCollection)
            {
                changesetMap.Add(changeset.ChangesetId, changeset);
            }

            // Walks the requested numbers in input order. Numbers with no row are dropped, and a
            // number requested twice appears twice. For input {9, 3, 42} with no row for 42, the
            // result is [cset 9, cset 3].
            List<ChangesetInfo> result = new List<ChangesetInfo>();
            foreach (int csNumber in csetIds)
            {
                ChangesetInfo changeset;
                if (changesetMap.TryGetValue(csNumber, out changeset))
                    result.Add(changeset);
            }

            return result;
        }

        /// <summary>
        /// Looks up one changeset by object id (the row's Id) rather than by changeset number. The
        /// long id is cast to int for the condition.
        /// </summary>
        internal static ChangesetInfo FindChangesetByObjectId(
            uint orgId,
            RepId repId,
            long objId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ChangesetRow cset = ChangesetReader.ReadFirst(
                new FindByChangesetObjectId((int)objId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            SEID owner = seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId);
            string comment = GetComment(orgId, repId, cset.Id, storageFiles, blobIndexCache);
            return BuildChangesetInfo(repId, ref cset, owner, comment);
        }

        /// <summary>
        /// Finds the changeset that a branch, identified by its GUID, starts from and returns it as
        /// ReplicatedChangesetInfo. Returns null when no branch has that GUID.
        /// </summary>
        internal static ReplicatedChangesetInfo GetParentChangesetForBranch(
            uint orgId,
            RepId repId,
            Guid id,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchGuid(id),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return null;

            ChangesetRow cset = GetBranchParentChangeset(
                orgId, repId, ref branch, storageFiles);

            SEID owner = seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId);
            string comment = GetComment(orgId, repId, cset.Id, storageFiles, blobIndexCache);

            return BuildReplicatedChangesetInfo(repId, ref cset, owner, comment);
        }

        /// <summary>
        /// Returns the complete changesets of a branch that no other changeset of the same branch
        /// names as its parent, that is, the heads within that branch.
        /// </summary>
        internal static List<ChangesetInfo> GetChangesetsWithoutChildrenOnBranch(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> csets = GetAllBranchChangesets(orgId, repId, brId, storageFiles);

            List<ChangesetInfo> childlessCsets = new List<ChangesetInfo>();
            if (csets.Count == 0)
                return childlessCsets;

            // Collects the ParentId of every branch changeset, complete or not, so an incomplete
            // child still hides its parent. The dictionary serves as a set and its values are
            // always null.
            Dictionary<int, object> csetsWithChildrenOfSameBranch =
                new Dictionary<int, object>();

            foreach (ChangesetRow cset in csets)
            {
                csetsWithChildrenOfSameBranch[cset.ParentId] = null;
            }

            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];
                if (!cset.IsComplete)
                    continue;

                // Example: rows 3 (parent 2), 4 (parent 3) and 5 (parent 3) give the set {2, 3}.
                // Changesets 4 and 5 are returned and 3 is skipped.
                if (csetsWithChildrenOfSameBranch.ContainsKey(cset.ChangesetId))
                    continue;

                string comment = GetComment(orgId, repId, cset.Id, storageFiles, blobIndexCache);
                SEID owner = seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId);
                childlessCsets.Add(BuildChangesetInfo(repId, ref cset, owner, comment));
            }

            return childlessCsets;
        }

        /// <summary>
        /// Maps a changeset GUID to the row's object id (Id, not the changeset number), or to -1
        /// when no row matches.
        /// </summary>
        internal static long GetChangesetIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            FindByChangesetGuid condition = new FindByChangesetGuid(guid);

            ChangesetRow csetRow = ChangesetReader.ReadFirst(
                condition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref csetRow))
                return -1;

            return csetRow.Id;
        }

        /// <summary>
        /// The reverse lookup, from object id to GUID. Guid.Empty means no row was found.
        /// </summary>
        internal static Guid GetChangesetGuidFromId(
            uint orgId,
            RepId repId,
            int csetObjId,
            StorageFiles storageFiles)
        {

            ChangesetRow csetRow = ChangesetReader.ReadFirst(
                new FindByChangesetObjectId(csetObjId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref csetRow))
                return Guid.Empty;

            return ChangesetRow.GetGuid(ref csetRow);
        }

        /// <summary>
        /// Returns the changeset number stored on the branch row, read from the branches file only.
        /// Returns -1 when the branch id is unknown.
        /// </summary>
        internal static long GetLastChangesetOnBranch(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {

            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchId(brId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return -1;

            return branch.ChangesetId;
        }

        /// <summary>
        /// Counts all rows in the changesets file, with no condition applied.
        /// </summary>
        internal static int GetChangesetsCount(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            return ChangesetReader.Count(
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Decides whether a changeset number may be deleted by running a chain of checks. Each
        /// check returns false on the first reason to keep the changeset, so true comes back only
        /// when every check passes. A missing changeset throws CmException rather than returning
        /// false.
        /// </summary>
        internal static bool CanDeleteChangeset(
            uint orgId,
            RepId repId,
            long csetId,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile csetsFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);

            ChangesetRow changeset = ChangesetReader.ReadFirst(
                new FindByChangesetId((int)csetId), csetsFile);
            if (ChangesetRow.IsEmpty(ref changeset))
                throw new CmException("CS_NOT_FOUND", csetId);

            // First changeset cannot be deleted
            if (ChangesetRow.GetGuid(ref changeset) == InternalGuids.ChangesetZero)
                return false;

            // A changeset that is the parent of another changeset cannot be deleted
            ChangesetRow childChangeset = ChangesetReader.ReadFirst(
                new FindByChangesetParentId((int)csetId, true), csetsFile);
            if (!ChangesetRow.IsEmpty(ref childChangeset))
                return false;

            // Changesets when used for labels cannot be deleted
            LabelRow label = LabelReader.ReadFirst(
                new FindByLabelChangesetId(changeset.ChangesetId),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            if (!LabelRow.IsEmpty(ref label))
                return false;

            // A changeset that is the head of a branch other than
            // its own cannot be deleted.
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchChangesetId((int)csetId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Several branches can point at the same changeset, so every match is checked. An
            // empty list passes this step.
            foreach (BranchRow branch in branches)
            {
                if (branch.Id != changeset.BranchId)
                    return false;
            }

            // If the changeset is deleted if will break intervals.
            // These changesets are used as "from" or "to" intervals
            List<LinkRealizationRow> linkRealizationsSrc = LinkRealizationReader.Read(
                new FindByLinkRealizationSrcId(changeset.Id),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));
            
            // Any link realization that has this changeset's object id as its source blocks
            // deletion, whatever the link type.
            if (linkRealizationsSrc.Count > 0)
                return false;

            // On the destination side, only realizations of the link named "interval" count. Other
            // link types pointing at the changeset do not block deletion.
            LinkRow intervalLink = LinkQuery.FindLinkByName(
                orgId, repId, "interval", storageFiles);

            List<LinkRealizationRow> linkRealizationsDst = LinkRealizationReader.Read(
                new FindByLinkRealizationDst(changeset.Id, intervalLink.Id),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return linkRealizationsDst.Count == 0;
        }

        /// <summary>
        /// Filters the given GUIDs down to those that have a changeset row with a branch, keeping
        /// the caller's order and any duplicates. Null or empty input gives an empty list.
        /// </summary>
        internal static List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            StorageFiles storageFiles)
        {
            if (csGuids == null || csGuids.Count == 0)
                return new List<Guid>();

            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetGuids(csGuids, true),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<Guid, object> cacheGuids = new Dictionary<Guid, object>();

            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];
                // Rows whose BranchId is -1 are left out of the set, so their GUIDs are reported
                // as not existing.
                if (cset.BranchId == -1)
                    continue; 

                // Add throws if two kept rows share a GUID.
                cacheGuids.Add(ChangesetRow.GetGuid(ref cset), null);
            }

            List<Guid> existing = new List<Guid>(cacheGuids.Count);
            foreach (Guid csGuid in csGuids)
            {
                if (cacheGuids.ContainsKey(csGuid))
                    existing.Add(csGuid);
            }

            return existing;
        }

        /// <summary>
        /// Returns one entry per requested GUID, in request order, with null in the slot of each
        /// GUID that has no row, so callers can match results to inputs by index. Example: for [A,
        /// B] where only B exists, the result is [null, info(B)].
        /// </summary>
        internal static List<ChangesetInfo> GetChangesetsByGuids(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetGuids(csGuids, false),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<ChangesetInfo> changesets = BuildChangesetInfoList<ChangesetInfo>(
                orgId,
                repId,
                csets,
                storageFiles,
                seidCache,
                blobIndexCache);

            Dictionary<Guid, ChangesetInfo> cacheGuids =
                new Dictionary<Guid, ChangesetInfo>(changesets.Count);

            foreach (ChangesetInfo changeset in changesets)
            {
                // Add throws if two rows share a GUID.
                cacheGuids.Add(changeset.GUID, changeset);
            }

            List<ChangesetInfo> existingChangesets = new List<ChangesetInfo>();
            foreach (Guid csGuid in csGuids)
            {
                ChangesetInfo changeset;
                if (!cacheGuids.TryGetValue(csGuid, out changeset))
                    changeset = null;

                existingChangesets.Add(changeset);
            }

            return existingChangesets;
        }

        /// <summary>
        /// Generic so callers can request ChangesetInfo subclasses. T needs a parameterless
        /// constructor because BuildChangesetInfoBasedOnType creates it with new T().
        /// </summary>
        internal static List<T> GetChangesetsByObjectIds<T>(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
             where T : ChangesetInfo, new()
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return BuildChangesetInfoList<T>(
                orgId,
                repId,
                csets,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// Differs from GetCompleteBranchChangesets only in the flag passed to
        /// FindByChangesetBranchId. GetChangesetsWithoutChildrenOnBranch checks IsComplete itself
        /// on this list.
        /// </summary>
        internal static List<ChangesetRow> GetAllBranchChangesets(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            return ChangesetReader.Read(
                new FindByChangesetBranchId(brId, false),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        internal static List<ChangesetRow> GetCompleteBranchChangesets(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            return ChangesetReader.Read(
                new FindByChangesetBranchId(brId, true),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Returns the GUIDs of the branch's rows in the order the reader returned them. An empty
        /// branch gives an empty list.
        /// </summary>
        internal static List<Guid> GetBranchChangesetGuids(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> csets = ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            if (csets.Count == 0)
                return new List<Guid>();

            List<Guid> csetGuids = new List<Guid>(csets.Count);
            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];
                csetGuids.Add(ChangesetRow.GetGuid(ref cset));
            }

            return csetGuids;
        }

        /// <summary>
        /// Picks the row with the smallest object id from a caller-supplied list and returns it as
        /// ReplicatedChangesetInfo. On a tie the earliest row wins, because the comparison is
        /// strict. An empty list gives null. For ids [17, 9, 12], the row with Id 9 is chosen.
        /// </summary>
        internal static ReplicatedChangesetInfo GetFirstChangeset(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (csets.Count == 0)
                return null;

            ChangesetRow firstCset = csets[0];

            for (int i = 1; i < csets.Count; i++)
            {
                if (csets[i].Id < firstCset.Id)
                    firstCset = csets[i];
            }

            SEID owner = seidCache.GetRepositorySeid(orgId, repId, firstCset.OwnerId);
            string comment = GetComment(orgId, repId, firstCset.Id, storageFiles, blobIndexCache);
            return BuildReplicatedChangesetInfo(repId, ref firstCset, owner, comment);
        }

        /// <summary>
        /// Reads every row of the changesets file with no condition and builds a T for each.
        /// </summary>
        internal static List<T> GetAllChangesets<T>(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
            where T : ChangesetInfo, new()
        {
            List<ChangesetRow> csets = ChangesetReader.ReadAll(
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return BuildChangesetInfoList<T>(
                orgId,
                repId,
                csets,
                storageFiles,
                seidCache,
                blobIndexCache);
        }

        /// <summary>
        /// Sets BranchName on each result to the full branch name, resolving each distinct branch
        /// id once through BranchNameResolver.
        /// </summary>
        internal static void SetBranchNamesForChangesets(
            uint orgId,
            RepId repId,
            ICollection<ChangesetExtendedInfo> csets,
            BranchNameResolver.IDataProvider branchNameProvider)
        {
            List<long> brIds = new List<long>();
            foreach (ChangesetExtendedInfo csetResult in csets)
            {
                // Keeps brIds free of duplicates so the resolver sees each branch id only once.
                if (brIds.Contains(csetResult.BranchId))
                    continue;

                brIds.Add(csetResult.BranchId);
            }

            Dictionary<long, string> brIdNames =
                BranchNameResolver.GetFullBranchNamesByBrId(repId, brIds, branchNameProvider);

            foreach (ChangesetExtendedInfo csetResult in csets)
            {
                // TryGetValue writes null into BranchName when the id was not resolved, so an
                // unresolved branch leaves the name null.
                brIdNames.TryGetValue(
                    csetResult.BranchId, out csetResult.BranchName);
            }
        }

        /// <summary>
        /// Runs a query over complete changesets. GenericConditionBuilder turns the condition tree
        /// into one find condition and calls the delegate for each leaf predicate. The predicate
        /// builders receive a shared CommentFinder along with the storage files.
        /// </summary>
        internal static List<ChangesetExtendedInfo> FindCompleteChangesets(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            CommentFinder commentFinder = new CommentFinder(orgId, repId,
                storageFiles, blobIndexCache);

            IFindCondition<ChangesetRow> condition = GenericConditionBuilder<ChangesetRow>.BuildFindCondition(
                genericCondition,
                delegate(Predicate predicate)
                {
                    return ChangesetFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, commentFinder, storageFiles);
                }
            );

            // Restricts the result to completed changesets, whatever the query itself asked for.
            condition = ChangesetFindConditionBuilder.AddCompletedCsetCondition(condition);

            // When the query asks for parents, the matching set is wrapped by
            // FindReturnChangesetParent. The completed-only restriction is then applied again to
            // the wrapped condition.
            if (ChangesetFindConditionBuilder.ContainsReturnParentCondition(genericCondition))
            {
                condition = ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    FindReturnChangesetParent.Build(orgId, repId, condition, storageFiles));
            }

            List<ChangesetRow> csets = ChangesetReader.Read(
                condition, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<ChangesetExtendedInfo> changesets = BuildChangesetInfoList<ChangesetExtendedInfo>(
                orgId,
                repId,
                csets,
                storageFiles,
                seidCache,
                blobIndexCache);

            // Branch names are filled in after the objects are built, because the rows carry only
            // branch ids.
            SetBranchNamesForChangesets(orgId, repId, changesets, branchNameProvider);
            return changesets;
        }

        /// <summary>
        /// Follows the same flow as FindCompleteChangesets, but with shelve predicates and a
        /// shelves-only restriction. Parent ids are kept as stored (bPreserveParentId is true)
        /// instead of being clamped to -1.
        /// </summary>
        internal static List<ChangesetInfo> FindShelves(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            CommentFinder commentFinder = new CommentFinder(orgId, repId,
                storageFiles, blobIndexCache);

            IFindCondition<ChangesetRow> condition = GenericConditionBuilder<ChangesetRow>.BuildFindCondition(
                genericCondition,
                delegate(Predicate predicate)
                {
                    return ShelveFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, commentFinder, storageFiles);
                }
            );

            condition = ShelveFindConditionBuilder.AddShelvesCondition(condition);  

            List<ChangesetRow> csets = ChangesetReader.Read(
                condition, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return BuildChangesetInfoList<ChangesetInfo>(
                orgId,
                repId,
                csets,
                storageFiles,
                seidCache,
                blobIndexCache,
                true);
        }

        /// <summary>
        /// Returns, as a set, the object ids of changesets whose branch id satisfies the predicate.
        /// </summary>
        internal static HashSet<int> FindChangesetObjIdsForBranch(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            return FindChangesetObjIdsForCondition(orgId, repId,
                new FindByChangesetBranchIdCondition(brIdCondition),
                storageFiles);
        }

        internal static HashSet<int> FindChangesetObjIdsForChangeset(
            uint orgId,
            RepId repId,
            Func<int, bool> csetIdCondition,
            StorageFiles storageFiles)
        {
            return FindChangesetObjIdsForCondition(orgId, repId,
                new FindByChangesetIdCondition(csetIdCondition),
                storageFiles);
        }

        /// <summary>
        /// Shared body: reads the matching rows and keeps only their object ids, so duplicates
        /// collapse.
        /// </summary>
        static HashSet<int> FindChangesetObjIdsForCondition(
            uint orgId,
            RepId repId,
            IFindCondition<ChangesetRow> condition,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> csets = ChangesetReader.Read(
                condition, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            HashSet<int> objids = new HashSet<int>();
            foreach(ChangesetRow row in csets)
            {
                objids.Add(row.Id);
            }

            return objids;
        }

        /// <summary>
        /// Copies row fields onto a caller-created info object. TimeStamp is taken as DateTime
        /// ticks for UtcTimeStamp, and the ACL id is always set to 0.
        /// </summary>
        static void FillChangesetInfo(
            RepId repId,
            ref ChangesetRow changeset,
            ChangesetInfo csetInfo,
            SEID owner,
            string comment)
        {
            csetInfo.Id = changeset.Id;
            csetInfo.ParentId = changeset.ParentId;
            csetInfo.RepId = repId;
            csetInfo.ChangesetId = changeset.ChangesetId;
            csetInfo.BranchId = changeset.BranchId;
            csetInfo.RootRevId = changeset.RootRevId;
            csetInfo.bIsComplete = changeset.IsComplete;
            csetInfo.UtcTimeStamp = new DateTime(changeset.TimeStamp);

            csetInfo.GUID = ChangesetRow.GetGuid(ref changeset);
            csetInfo.FIdOwner = changeset.OwnerId;
            csetInfo.Owner = owner;
            csetInfo.FIdAcl = 0;

            csetInfo.Comment = comment;
        }

        /// <summary>
        /// Finds the changeset a branch starts from. Normally this is the parent of the branch's
        /// oldest changeset, looked up by changeset number.
        /// </summary>
        static ChangesetRow GetBranchParentChangeset(
            uint orgId,
            RepId repId,
            ref BranchRow branch,
            StorageFiles storageFiles)
        {

            IMemoryMappedStorageFile csetsFile =
                storageFiles.GetRepositoryChangesetsFile(orgId, repId);

            ChangesetRow oldestCset = ChangesetReader.Select(
                new SelectOldestChangesetInBranch(branch.Id),
                csetsFile);

            if (ChangesetRow.IsEmpty(ref oldestCset))
            {
                /*An up-to-date server will have changesets only for
                 *branches that were pushed. For empty branches created using
                 *GetBranch servers will only generate the entry in the branches table,
                 *so no branch entry will be found on the server*/
                return ChangesetReader.ReadFirst(
                    new FindByChangesetId(branch.ChangesetId), csetsFile);
            }
            else if (oldestCset.ChangesetId == 0)
            {
                //Initial branch changeset on an empty branch
                return oldestCset;
            }

            // Example: if the oldest changeset on the branch is number 12 with ParentId 7, the row
            // for changeset 7 is returned.
            return ChangesetReader.ReadFirst(
                new FindByChangesetId(oldestCset.ParentId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        /// <summary>
        /// Overload that clamps parent ids below -1 to -1 by passing false for bPreserveParentId.
        /// </summary>
        internal static List<T> BuildChangesetInfoList<T>(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
            where T : ChangesetInfo, new()
        {
            return BuildChangesetInfoList<T>(
                orgId, repId, csets, storageFiles, seidCache, blobIndexCache, false);
        }

        /// <summary>
        /// Builds one T per row, in row order. Comments are fetched in one batch for all object ids
        /// and then taken by position, so comments[i] must belong to csets[i]. An empty input
        /// yields an empty list.
        /// </summary>
        internal static List<T> BuildChangesetInfoList<T>(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            bool bPreserveParentId)
            where T : ChangesetInfo, new()
        {
            List<int> objIds = new List<int>();
            for (int i = 0; i < csets.Count; i++)
            {
                objIds.Add(csets[i].Id);
            }

            List<string> comments = GetComments(
                orgId, repId, objIds, storageFiles, blobIndexCache);

            List<T> changesets = new List<T>(csets.Count);
            for (int i = 0; i < csets.Count; i++)
            {
                ChangesetRow cset = csets[i];

                // An empty row in the list produces a null entry rather than being skipped.
                changesets.Add(BuildChangesetInfoBasedOnType<T>(
                    repId, ref cset, seidCache.GetRepositorySeid(orgId, repId, cset.OwnerId), comments[i], bPreserveParentId));
            }

            return changesets;
        }

        /// <summary>
        /// Returns the object id of changeset number 0, or -1 when the repository has no such row.
        /// </summary>
        internal static int GetChangesetZeroObjectId(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            ChangesetRow csetRow = ChangesetReader.ReadFirst(
                new FindByChangesetId(0),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref csetRow))
                return -1;

            return csetRow.Id;
        }

        /// <summary>
        /// Returns true when a row with this changeset number exists in the repository file.
        /// Explicit transaction files are not consulted.
        /// </summary>
        internal static bool ExistsCsets(
            uint orgId,
            RepId repId,
            int csetId,
            StorageFiles storageFiles)
        {
            ChangesetRow csetRow = ChangesetReader.ReadFirst(
                new FindByChangesetId(csetId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return !ChangesetRow.IsEmpty(ref csetRow);
        }

        /// <summary>
        /// Returns null when the changeset number has no row. Otherwise maps the row's owner id
        /// through the SEID cache.
        /// </summary>
        internal static SEID GetChangesetOwner(
            uint orgId,
            RepId repId,
            int csetId,
            SeidCache seidCache,
            StorageFiles storageFiles)
        {
            ChangesetRow csetRow = ChangesetReader.ReadFirst(
                new FindByChangesetId(csetId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref csetRow))
                return null;

            return seidCache.GetRepositorySeid(orgId,repId, csetRow.OwnerId);
        }

        /// <summary>
        /// Creates and fills a T from a row, returning null for an empty row. Unless
        /// bPreserveParentId is set, any ParentId below -1 is normalized to -1. A stored -3 becomes
        /// -1, while -1 and non-negative values pass through unchanged.
        /// </summary>
        static T BuildChangesetInfoBasedOnType<T>(
            RepId repId,
            ref ChangesetRow changeset,
            SEID owner, 
            string comment,
            bool bPreserveParentId)
            where T : ChangesetInfo, new()
        {
            if (ChangesetRow.IsEmpty(ref changeset))
                return default(T);

            T csetInfo = new T();
            FillChangesetInfo(
                repId,
                ref changeset,
                csetInfo,
                owner,
                comment);

            if (!bPreserveParentId)
            {
                if (csetInfo.ParentId < -1)
                    csetInfo.ParentId = -1;
            }

            return csetInfo;
        }

        static ChangesetInfo BuildChangesetInfo(
            RepId repId,
            ref ChangesetRow cset,
            SEID owner,
            string comment)
        {
            return BuildChangesetInfoBasedOnType<ChangesetInfo>(repId, ref cset, owner, comment, false);
        }

        static ReplicatedChangesetInfo BuildReplicatedChangesetInfo(
            RepId repId,
            ref ChangesetRow cset,
            SEID owner,
            string comment)
        {
            return BuildChangesetInfoBasedOnType<ReplicatedChangesetInfo>(repId, ref cset, owner, comment, false);
        }

        /// <summary>
        /// Single-id wrapper over GetComments. It takes element 0, so it depends on ReadComments
        /// returning one entry per requested id.
        /// </summary>
        static string GetComment(
            uint orgId,
            RepId repId,
            int objId,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> objectIds = new List<int>();
            objectIds.Add(objId);

            return GetComments(orgId, repId, objectIds, storageFiles, blobIndexCache)[0];
        }

        /// <summary>
        /// Reads comments through the repository's blob index cache and the storage files. Callers
        /// index the returned list by position against objectIds.
        /// </summary>
        static List<string> GetComments(
            uint orgId,
            RepId repId,
            List<int> objectIds,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            return CommentReader.ReadComments(orgId, repId, objectIds,
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);
        }

        /// <summary>
        /// Collects the changeset numbers that would move along with a changeset: the changeset
        /// itself plus every descendant reachable through parent links inside the same branch. The
        /// result is a set of changeset numbers.
        /// </summary>
        internal static ICollection<long> GetMoveCandidates(
            uint orgId, RepId repId, ChangesetInfo csetInfo, StorageFiles storageFiles)
        {
            List<ChangesetRow> branchCsets = ChangesetReader.Read(
                new FindByChangesetBranchId((int)csetInfo.BranchId, false),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            int moveCsetId = (int)csetInfo.ChangesetId;
            // Children are found by parent changeset number among this branch's rows only, so a
            // child on another branch ends that path.
            Dictionary<int, List<int>> branchCsetsIndexedByParent = IndexByParent(branchCsets);

            List<int> moveCandidateIds = FindDescendants(moveCsetId, branchCsetsIndexedByParent);

            HashSet<long> moveCandidates = new HashSet<long>();
            foreach (int cand in moveCandidateIds)
                moveCandidates.Add(cand);
            return moveCandidates;
        }

        /// <summary>
        /// Maps each parent changeset number to the numbers of the rows that name it as parent. A
        /// parent outside the list can still appear as a key.
        /// </summary>
        static Dictionary<int, List<int>> IndexByParent(List<ChangesetRow> csets)
        {
            Dictionary<int, List<int>> csetsByParent = new Dictionary<int, List<int>>();
            foreach (ChangesetRow row in csets)
            {
                List<int> children;
                if (!csetsByParent.TryGetValue(row.ParentId, out children))
                {
                    children = new List<int>();
                    csetsByParent.Add(row.ParentId, children);
                }
                children.Add(row.ChangesetId);
            }
            return csetsByParent;
        }

        /// <summary>
        /// Breadth-first walk that lists firstParent itself first. Example: with 5 -&gt; [6, 8] and
        /// 6 -&gt; [7], starting at 5 gives [5, 6, 8, 7]. A number with no entry in the index
        /// simply adds no children.
        /// </summary>
        static List<int> FindDescendants(int firstParent, Dictionary<int, List<int>> csetsByParent)
        {
            List<int> descendants = new List<int>();
            Queue<int> queue = new Queue<int>();

            queue.Enqueue(firstParent);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                descendants.Add(cur);
                List<int> children;
                if (csetsByParent.TryGetValue(cur, out children))
                {
                    foreach (int child in children)
                        queue.Enqueue(child);
                }
            }

            return descendants;
        }
    }
}

/*
 * Reads branch records for one organization and repository from the datalayer's storage files and
 * turns them into the info objects the server returns. Each entry point finds BranchRow values
 * through a finder condition passed to BranchReader. Shared builders then add names from the
 * branch-names file, comments through CommentReader, owners through SeidCache, and head or parent
 * changesets through ChangesetQuery and ChangesetReader. The builders rely on lists kept parallel
 * by index, so names[i] and comments[i] belong to branches[i]. Only GetBranchInfo and the
 * List-based GetBranchesFromIds also read an explicit transaction's files.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Data.Replication;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.FindConditions;
using DatalayerFs.Transactions;
using BranchReader = DatalayerFs.Serializers.BranchReader;
using ChangesetReader = DatalayerFs.Serializers.ChangesetReader;
using LabelReader = DatalayerFs.Serializers.LabelReader;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// Holds no state beyond a constant: every method receives the storage files, caches and
    /// transaction set it uses, so no call depends on an earlier one.
    /// </summary>
    internal static class BranchQuery
    {
        internal static BranchInfo GetBranchInfo(
            uint orgId,
            RepId repId,
            int id,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions)
        {
            // Goes through Getbranch rather than BranchReader directly, so a branch created inside
            // an open explicit transaction is found and its head reflects that transaction.
            BranchRow branch = Getbranch(
                orgId, repId, id, storageFiles, transactions);

            if (BranchRow.IsEmpty(ref branch))
                return null;

            // The row stores only an offset into the branch-names file; the name text is resolved
            // here before building the info.
            string branchName = NameReader.ReadName(
                branch.NameOffset,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            // Uses the overload that reads this single branch's comment by its object id.
            return BuildBranchInfo(orgId, repId, branch, branchName,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Finds a branch whose name matches and whose parent is parentId, so the same name under
        /// two different parents gives two distinct branches.
        /// </summary>
        internal static BranchInfo GetBranchByNameAndParent(
            uint orgId,
            RepId repId,
            string branchName,
            int parentId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Starts as Empty so that an exception inside the try still leaves a defined value,
            // though in that case the method rethrows before using it.
            BranchRow branch = BranchRow.Empty;

            LockedStorageFile namesFile =
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId);

            long fileLen;
            // The finder compares names while BranchReader scans the branches file, so it needs
            // its own reader on the names file for the whole scan.
            PlasticBinaryReader reader = namesFile.AcquireBinaryReader(out fileLen);
            try
            {
                branch = BranchReader.ReadFirst(
                    new FindByBranchNameAndParent(branchName, parentId, reader),
                    storageFiles.GetRepositoryBranchesFile(orgId, repId));
            }
            finally
            {
                // Released in finally so the names file's reader goes back even when ReadFirst
                // throws.
                namesFile.ReleaseReader(reader);
            }

            if (BranchRow.IsEmpty(ref branch))
                return null;

            // Passes the requested name instead of re-reading it, because the finder has already
            // shown it equals the stored name.
            return BuildBranchInfo(
                orgId, repId, branch, branchName,
                storageFiles, seidCache, blobIndexCache);
        }

        internal static bool IsBranchEmpty(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            // A branch counts as empty when it has no changesets at all; a nonexistent brId also
            // yields true if the changeset query returns an empty list for it.
            return ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, brId, storageFiles).Count == 0;
        }

        /// <summary>
        /// Returns null when no branch has brGuid; otherwise picks the first changeset from the
        /// branch's complete changesets only.
        /// </summary>
        internal static ReplicatedChangesetInfo GetFirstChangesetOnBranch(
            uint orgId,
            RepId repId,
            Guid brGuid,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchGuid(brGuid),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return null;

            // Only complete changesets are considered, so a changeset still being written is never
            // reported as the branch's first.
            List<ChangesetRow> changesets =
                ChangesetQuery.GetCompleteBranchChangesets(
                    orgId, repId, branch.Id, storageFiles);

            return ChangesetQuery.GetFirstChangeset(
                orgId, repId, changesets, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Always returns a list, never null: a missing branch, a cancel request or a branch with
        /// no complete changesets all give an empty list.
        /// </summary>
        internal static List<ChangesetInfo> GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            int branchId,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branch = BranchReader.ReadFirst(
              new FindByBranchId(branchId),
              storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return new List<ChangesetInfo>();

            // Cancellation is checked before and after the changeset read, the two costly steps,
            // and a null cancelableProcess simply skips the check.
            if (cancelableProcess != null && cancelableProcess.IsCanceled())
                return new List<ChangesetInfo>();

            List<ChangesetRow> changesets =
                ChangesetQuery.GetCompleteBranchChangesets(orgId, repId, branch.Id,
                storageFiles);

            if (changesets.Count == 0)
                return new List<ChangesetInfo>();

            if (cancelableProcess != null && cancelableProcess.IsCanceled())
                return new List<ChangesetInfo>();

            // The final true argument is passed the same way in every BuildChangesetInfoList call
            // in this class.
            return ChangesetQuery.BuildChangesetInfoList<ChangesetInfo>(
                orgId, repId, changesets, storageFiles,
                seidCache, blobIndexCache, true);
        }

        /// <summary>
        /// Unlike GetChangesetsOnBranch, this returns null both for an unknown branch guid and for
        /// a branch with no complete changesets, so callers must test for null.
        /// </summary>
        internal static ReplicatedChangesetInfo[] GetReplicatedChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brGuid,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            BranchRow branchRow = BranchReader.ReadFirst(
                new FindByBranchGuid(brGuid),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branchRow))
                return null;

            List<ChangesetRow> changesets = ChangesetQuery.GetCompleteBranchChangesets(
                orgId, repId, branchRow.Id, storageFiles);

            if (changesets.Count == 0)
                return null;

            List<ReplicatedChangesetInfo> replicatedChangesets =
                ChangesetQuery.BuildChangesetInfoList<ReplicatedChangesetInfo>(
                    orgId, repId, changesets, storageFiles, seidCache,
                    blobIndexCache, true);

            // Orders the infos by ascending object Id before the array is built, so the caller
            // receives changesets in that order.
            replicatedChangesets.Sort(new ChangesetObjIdComparer());

            // FillParentGuids reads each info's own ParentId, so sorting first does not break its
            // lookup even though the infos no longer line up with the changesets list.
            FillParentGuids(
                orgId,
                replicatedChangesets,
                changesets,
                repId,
                storageFiles);

            return replicatedChangesets.ToArray();
        }

        /// <summary>
        /// Covers every branch in the repository; the overload below limits the scan to given
        /// guids.
        /// </summary>
        internal static List<BranchHead> GetBranchesHead(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            // BuildBranchHeadList later drops branches without a usable head, so the result can
            // hold fewer entries than there are branches.
            List<BranchRow> allBranches = BranchReader.ReadAll(
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return BuildBranchHeadList(
                orgId, repId, allBranches, storageFiles);
        }

        internal static List<BranchHead> GetBranchesHead(
            uint orgId,
            RepId repId,
            IList<Guid> branches,
            StorageFiles storageFiles)
        {
            // Guids with no matching branch are simply absent from the rows, so they produce no
            // head.
            List<BranchRow> allBranches = BranchReader.Read(
                new FindByBranchGuids(branches),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return BuildBranchHeadList(
                orgId, repId, allBranches, storageFiles);
        }

        /// <summary>
        /// For each requested branch, lists the changeset guids that could be sent for replication;
        /// branches that end up with no candidates are left out of the result.
        /// </summary>
        internal static List<BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            StorageFiles storageFiles)
        {
            List<BranchRow> branchRows = BranchReader.Read(
                new FindByBranchGuids(branches),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            List<int> branchIds = new List<int>(branchRows.Count);
            foreach (BranchRow branchRow in branchRows)
            {
                branchIds.Add(branchRow.Id);
            }

            List<BranchCandidates> result = new List<BranchCandidates>();
            for (int i = 0; i < branchRows.Count; i++)
            {
                BranchRow branchRow = branchRows[i];

                BranchCandidates candidates = new BranchCandidates();

                candidates.Branch =
                    BranchRow.GetGuid(ref branchRow);

                // Guid.Empty means no source is excluded, so every changeset guid on the branch is
                // a candidate; any other value filters out changesets that came from that
                // replication source.
                if (excludedReplicationSource == Guid.Empty)
                {
                    candidates.Changesets =
                        ChangesetQuery.GetBranchChangesetGuids(
                            orgId, repId, branchRow.Id, storageFiles);
                }
                else
                {
                    candidates.Changesets =
                        GetBranchCandidateChangesets(
                            orgId, repId,
                            branchRow.Id, excludedReplicationSource,
                            storageFiles);
                }

                // A branch with nothing to offer is skipped, so result can be shorter than
                // branchRows and does not keep the request order for skipped entries.
                if (candidates.Changesets.Count == 0)
                    continue;

                result.Add(candidates);
            }

            return result;
        }

        /// <summary>
        /// Returns one entry per requested guid, in request order, with null where no branch
        /// matches; null or empty input returns null rather than an empty list.
        /// </summary>
        internal static List<ServerSyncBranchInfo> GetSyncBranches(
            uint orgId,
            RepId repId,
            List<Guid> brGuids,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            if (brGuids == null || brGuids.Count == 0)
                return null;

            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchGuids(brGuids),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // names and comments are parallel to branches, which is why index i below reads the
            // same position in all three lists.
            List<string> names = GetBranchNames(
                branches,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<string> comments = GetComments(
                orgId, repId, branches, storageFiles, blobIndexCache);

            // Keyed by guid so the output can follow brGuids order rather than the order
            // BranchReader returned the rows.
            Dictionary<Guid, ServerSyncBranchInfo> branchesByGuid =
                new Dictionary<Guid, ServerSyncBranchInfo>(branches.Count);
            // Name and comment are stored by branch id and attached only when the info is placed
            // in the result, after lookup by guid.
            Dictionary<int, string> descriptionBranch =
                new Dictionary<int, string>(branches.Count);
            Dictionary<int, string> commentsByBranch =
                new Dictionary<int, string>(branches.Count);

            for (int i = 0; i < branches.Count; i++)
            {
                BranchRow branchRow = branches[i];
                Guid brGuid = BranchRow.GetGuid(ref branchRow);

                // Dictionary.Add throws on a repeated key, so this relies on each guid and each
                // branch id appearing in at most one row.
                branchesByGuid.Add(
                    brGuid, BuildServerSyncBranchInfo(
                        orgId, repId, ref branchRow, brGuid, seidCache));

                descriptionBranch.Add(branchRow.Id, names[i]);
                commentsByBranch.Add(branchRow.Id, comments[i]);
            }

            List<ServerSyncBranchInfo> result = new List<ServerSyncBranchInfo>();
            // Example: brGuids [A, B, C] where only A and C exist gives [infoA, null, infoC]; a
            // guid listed twice adds the same info instance twice.
            foreach (Guid guid in brGuids)
            {
                ServerSyncBranchInfo branch;
                if (!branchesByGuid.TryGetValue(guid, out branch))
                {
                    result.Add(null);
                    continue;
                }

                // branch.Id is read back as the row's int id, so the cast recovers the key used in
                // descriptionBranch.
                branch.Name = descriptionBranch[(int)branch.Id];
                branch.Comment = commentsByBranch[(int)branch.Id];
                result.Add(branch);
            }

            // Runs after the null placeholders are added, so the resolver receives the full list,
            // gaps included.
            BranchNameResolver.ResolveBranchNames(repId, result, branchNameProvider);

            return result;
        }

        /// <summary>
        /// Returns the requested names that already exist, matching both name and parent branch id,
        /// with each match built from stored data rather than copied from the request.
        /// </summary>
        internal static List<BranchName> GetExistingBranchesNames(
            uint orgId,
            RepId repId,
            List<BranchName> names,
            StorageFiles storageFiles)
        {
            List<BranchRow> allBranches = BranchReader.ReadAll(
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // An empty repository cannot match anything, so the name file is not read at all.
            if (allBranches.Count == 0)
                return new List<BranchName>();

            List<string> currentBranchNames =
                GetBranchNames(
                    allBranches, storageFiles.GetRepositoryBranchNamesFile(
                        orgId, repId));

            List<BranchName> existingBranchNames =
                new List<BranchName>(allBranches.Count);

            for (int i = 0; i < allBranches.Count; i++)
            {
                // Each stored branch is checked against the whole request list, so the cost grows
                // with stored branches times requested names.
                if (!IsBranchNameInRequestedNames(
                    currentBranchNames[i], allBranches[i].ParentId, names))
                    continue;

                BranchName existingBranchName = new BranchName();
                existingBranchName.Name = currentBranchNames[i];
                existingBranchName.ParentBranchId = allBranches[i].ParentId;
                existingBranchNames.Add(existingBranchName);
            }
            return existingBranchNames;
        }

        /// <summary>
        /// Returns names in the same order as branches; callers rely on that index alignment.
        /// </summary>
        internal static List<string> GetBranchNames(
            List<BranchRow> branches,
            LockedStorageFile namesFile)
        {
            List<long> offsets = new List<long>(branches.Count);
            foreach (BranchRow row in branches)
                offsets.Add(row.NameOffset);
            // Offsets are gathered first so NameReader can read every name in one call instead of
            // one read per branch.
            return NameReader.ReadNamesList(offsets, namesFile);
        }

        internal static List<BranchInfo> GetAllBranches(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches =
                BranchReader.ReadAll(
                    storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Passes true so the list comes back ordered by parent branch and then by id, not in
            // file order.
            return BuildBranchInfoList(
                orgId, repId, branches, true, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Finds the direct children of brId only; grandchildren are not included because the
        /// finder matches on the parent id field.
        /// </summary>
        internal static List<BranchInfo> GetChildBranchInfoList(
            uint orgId,
            RepId repId,
            int brId,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchParentId(brId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return BuildBranchInfoList(
                orgId, repId, branches, true, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Returns -1 when no branch has the guid, so callers must test for -1 before using the id.
        /// </summary>
        internal static long GetBranchIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchGuid(guid),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return -1;

            return branch.Id;
        }

        /// <summary>
        /// Returns Guid.Empty when the id matches no branch.
        /// </summary>
        internal static Guid GetBranchGuidFromId(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            BranchRow branch = BranchReader.ReadFirst(
                new FindByBranchId(branchId),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (BranchRow.IsEmpty(ref branch))
                return Guid.Empty;

            return BranchRow.GetGuid(ref branch);
        }

        /// <summary>
        /// Pairs each given sync branch with all its changeset guids; branches with none are
        /// skipped, and null or empty input returns null.
        /// </summary>
        internal static List<NewSyncBranchInfo> GetNewSyncBranchesInfo(
            uint orgId,
            RepId repId,
            List<ServerSyncBranchInfo> branches,
            StorageFiles storageFiles)
        {
            if (branches == null || branches.Count == 0)
                return null;

            List<NewSyncBranchInfo> result = new List<NewSyncBranchInfo>(branches.Count);

            foreach (ServerSyncBranchInfo branch in branches)
            {
                // Branch Id is a long on the info but branch rows use int ids, hence the cast.
                List<Guid> changesets = ChangesetQuery.GetBranchChangesetGuids(
                    orgId, repId, (int)branch.Id, storageFiles);

                if (changesets.Count == 0)
                    continue;

                NewSyncBranchInfo newBranchInfo = new NewSyncBranchInfo();

                newBranchInfo.Branch = branch;
                newBranchInfo.Changesets = changesets;

                result.Add(newBranchInfo);
            }
            return result;
        }

        /// <summary>
        /// Unlike the overload below, this one sees branches and heads from an open explicit
        /// transaction through GetBranches, and its output is not sorted by parent.
        /// </summary>
        internal static List<BranchInfo> GetBranchesFromIds(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            ExplicitTransactions transactions)
        {
            List<BranchRow> branches = GetBranches(
                orgId, repId, branchIds, storageFiles, transactions);

            // Returns early so no name or comment file is opened for an empty result.
            if (branches.Count == 0)
                return new List<BranchInfo>(0);

            return BuildBranchInfoList(
                orgId, repId,
                branches, false, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Reads only committed storage; the cancel request is checked once, after the read and
        /// before the name and comment lookups.
        /// </summary>
        internal static List<BranchInfo> GetBranchesFromIds(
            uint orgId,
            RepId repId,
            ICollection<long> branchIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(branchIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
                return new List<BranchInfo>();

            return BuildBranchInfoList(
                orgId, repId, branches, false, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Collects the object ids that belong to a branch: the branch id itself, then every
        /// changeset on it, then every label placed on those changesets.
        /// </summary>
        internal static List<long> GetBranchObjectIds(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            List<long> objIds = new List<long>();
            // The branch's own id is always first, so the list is never empty even for a branch
            // with no changesets.
            objIds.Add(branchId);

            List<ChangesetRow> changesets = ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            List<int> cSetIds = new List<int>(changesets.Count);
            foreach (ChangesetRow row in changesets)
            {
                // row.Id is the changeset's object id, which goes into the result; row.ChangesetId
                // is its changeset number, which is what the label finder matches on.
                objIds.Add(row.Id);
                cSetIds.Add(row.ChangesetId);
            }

            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelChangesetIds(cSetIds),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            foreach (LabelRow row in labels)
                objIds.Add(row.Id);

            return objIds;
        }

        /// <summary>
        /// Turns a generic query condition into a finder over branch rows, reads matching branches,
        /// drops those whose head changeset is not complete, and resolves names before returning.
        /// </summary>
        internal static List<BranchInfo> FindBranches(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // One CommentFinder is shared by every predicate built from the condition, so a query
            // with several comment predicates reuses it.
            CommentFinder commentFinder = new CommentFinder(
                    orgId, repId, storageFiles, blobIndexCache);

            // GenericConditionBuilder handles the condition's structure and calls the delegate
            // once for each leaf predicate, which BranchFindConditionBuilder turns into a
            // branch-specific condition.
            IFindCondition<BranchRow> finder =
                    GenericConditionBuilder<BranchRow>.BuildFindCondition(
                        genericCondition,
                        delegate(Predicate predicate)
                        {
                            return BranchFindConditionBuilder.BuildFromPredicate(
                                orgId,
                                repId,
                                predicate,
                                commentFinder,
                                storageFiles);
                        });

            List<BranchRow> branches = BranchReader.Read(
                finder,
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Filters the list in place, so it must run before BuildBranchInfoList to keep names
            // and comments aligned with the remaining rows.
            FilterBranchesWithIncompleteHead(orgId, repId, branches, storageFiles);

            List<BranchInfo> branchInfos = BuildBranchInfoList(
                orgId, repId, branches, false, storageFiles, seidCache, blobIndexCache);

            BranchNameResolver.ResolveBranchNames(repId, branchInfos, branchNameProvider);

            return branchInfos;
        }

        /// <summary>
        /// Only committed storage is checked, so a branch created in an uncommitted explicit
        /// transaction is reported as missing.
        /// </summary>
        internal static bool ExistsBranch(
            uint orgId,
            RepId repId,
            int brId,
            StorageFiles storageFiles)
        {
            BranchRow branch = BranchReader.ReadFirst(
              new FindByBranchId(brId),
              storageFiles.GetRepositoryBranchesFile(orgId, repId));

            return !BranchRow.IsEmpty(ref branch);
        }

        /// <summary>
        /// Reads branches by id from committed storage and, when the repository has an explicit
        /// transaction open, adds branches from the transaction files and applies the transaction's
        /// branch heads.
        /// </summary>
        static List<BranchRow> GetBranches(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            StorageFiles storageFiles,
            ExplicitTransactions transactions)
        {
            // A set removes duplicate ids, and it doubles as the list of ids still to find once
            // committed rows are removed from it.
            HashSet<int> remainingBranchIds = new HashSet<int>();
            foreach (long brId in branchIds)
                remainingBranchIds.Add((int)brId);

            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(remainingBranchIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Without an explicit transaction the committed rows are final, so the transaction
            // files are never touched.
            if (!transactions.IsExplicitTransactionOnRep(repId))
                return branches;

            // What stays in the set are ids not yet committed, which are then looked up in the
            // transaction files.
            foreach (BranchRow branch in branches)
                remainingBranchIds.Remove(branch.Id);

            if (remainingBranchIds.Count >= 0)
            {
                branches.AddRange(
                    TransactionReader.ReadBranches(
                        new FindByBranchIds(remainingBranchIds), transactions.Files));
            }

            if (branches.Count == 0)
                return branches;

            // Heads changed inside the transaction override the committed head of any branch
            // listed here, whether it was read from storage or from the transaction.
            Dictionary<int, int> brHeads =
                TransactionReader.GetBranchHeads(transactions.Files);

            if (brHeads.Count == 0)
                return branches;

            for (int i = 0; i < branches.Count; i++)
            {
                // The row is taken out of the list, changed, and then stored back at the same
                // index so the list holds the new head.
                BranchRow branch = branches[i];
                int csetid;
                if (brHeads.TryGetValue(branch.Id, out csetid))
                {
                    branch.ChangesetId = csetid;
                    branches[i] = branch;
                }
            }

            return branches;
        }

        /// <summary>
        /// Single-row form of GetBranches: with an explicit transaction open, a branch missing from
        /// storage is read from the transaction files, and a found branch gets the transaction's
        /// head if one exists.
        /// </summary>
        static BranchRow Getbranch(
            uint orgId,
            RepId repId,
            int id,
            StorageFiles storageFiles,
            ExplicitTransactions transactions)
        {
            FindByBranchId finder = new FindByBranchId(id);

            BranchRow branch = BranchReader.ReadFirst(
              finder,
              storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (!transactions.IsExplicitTransactionOnRep(repId))
                return branch;

            // The row from the transaction files is returned as is, with no head override applied.
            if (BranchRow.IsEmpty(ref branch))
                return TransactionReader.ReadBranch(finder, transactions.Files);

            int csetid;
            if (TransactionReader.TryGetBranchHead(
                branch.Id, transactions.Files, out csetid))
            {
                branch.ChangesetId = csetid;
            }

            return branch;
        }

        /// <summary>
        /// Removes in place every branch whose head changeset is not complete, so that queries do
        /// not show branches pointing at changesets still being written.
        /// </summary>
        static void FilterBranchesWithIncompleteHead(
            uint orgId,
            RepId repId,
            List<BranchRow> branches,
            StorageFiles storageFiles)
        {
            if (branches.Count == 0)
                return;

            // Branches sharing a head add one set entry, so the count check below compares
            // distinct heads with complete ones.
            HashSet<int> headIds = new HashSet<int>();
            foreach (BranchRow branch in branches)
                headIds.Add(branch.ChangesetId);

            List<ChangesetRow> completeCsets = ChangesetReader.Read(
                ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    new FindByChangesetIds(headIds)),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // Example: heads 10, 10 and 12 give headIds {10, 12}; if both are complete the counts
            // are 2 and 2 and nothing is removed; if 12 is not, counts are 2 and 1 and filtering
            // runs.
            if (headIds.Count == completeCsets.Count)
                return;

            HashSet<int> completeIds = new HashSet<int>();
            foreach (ChangesetRow cset in completeCsets)
                completeIds.Add(cset.ChangesetId);

            // Walks backwards so RemoveAt does not shift the indexes of rows that have not been
            // checked yet.
            for (int i = branches.Count - 1; i >= 0; i--)
            {
                if (!completeIds.Contains(branches[i].ChangesetId))
                    branches.RemoveAt(i);
            }
        }

        /// <summary>
        /// True when some request has the same parent id and exactly the same name; the string
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        static bool IsBranchNameInRequestedNames(
            string name,
            int parentId,
            List<BranchName> requestedNames)
        {
            foreach (BranchName requestedName in requestedNames)
            {
                if (requestedName.ParentBranchId != parentId)
                    continue;

                if (requestedName.Name != name)
                    continue;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds infos in branch order from parallel name and comment lists, sorting by parent
        /// then id only when bSortByParent is set.
        /// </summary>
        static List<BranchInfo> BuildBranchInfoList(
            uint orgId,
            RepId repId,
            List<BranchRow> branches,
            bool bSortByParent,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<BranchInfo> branchInfos = new List<BranchInfo>();

            // Names and comments are fetched in bulk for all rows before the loop, rather than
            // once per branch.
            List<string> names =
                GetBranchNames(
                    branches, storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            List<string> comments = GetComments(
                orgId, repId, branches, storageFiles, blobIndexCache);

            for (int i = 0; i < branches.Count; i++)
            {
                BranchInfo branchInfo = BuildBranchInfo(orgId, repId,
                    branches[i], names[i], comments[i], seidCache);

                branchInfos.Add(branchInfo);
            }

            if (bSortByParent)
                branchInfos.Sort(new ParentBranchComparer());

            return branchInfos;
        }

        /// <summary>
        /// Returns changeset guids on the branch in read order, leaving out only changesets whose
        /// replication log points at the excluded source.
        /// </summary>
        static List<Guid> GetBranchCandidateChangesets(
            uint orgId,
            RepId repId,
            int branchId,
            Guid excludedReplicationSource,
            StorageFiles storageFiles)
        {
            // NOTE: It is not enough to filter only branch changesets by changeset_id.
            // We have to filter all branch changesets. The reason is that a
            // changeset on a different branch can have a relative which
            // is not already synchronized and this must be contained in the
            // returned changesets. We thus send all changesets to the server
            // which will identify the missing parents accordingly.
            List<ChangesetRow> branchChangesets = ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            // The loop below indexes replicationLogs with the same i as branchChangesets, so this
            // relies on one log per changeset in matching order.
            List<ReplicationLogRow> replicationLogs =
                ReplicationSourceQuery.GetReplicationLogsForChangesets(
                    orgId, repId, branchChangesets, storageFiles);

            Dictionary<int, ReplicationSourceInfo> replicationSources =
                ReplicationSourceQuery.GetIndexedReplicationSourcesFromLogs(
                    orgId, repId, replicationLogs, storageFiles);

            List<Guid> filteredChangesetList = new List<Guid>();

            for (int i = 0; i < branchChangesets.Count; i++)
            {
                ChangesetRow branchChangeset = branchChangesets[i];

                ReplicationSourceInfo replicationSource;
                // A changeset whose source id is not in the dictionary, or maps to null, is kept
                // as a candidate because its origin cannot be matched against the excluded source.
                if (replicationSources.TryGetValue(
                    replicationLogs[i].ReplicationSourceId, out replicationSource)
                        && replicationSource != null)
                {
                    if (replicationSource.GUID == excludedReplicationSource)
                        continue;
                }

                filteredChangesetList.Add(
                    ChangesetRow.GetGuid(ref branchChangeset));
            }

            return filteredChangesetList;
        }

        /// <summary>
        /// Builds one head entry for each branch whose head changeset exists, is complete and
        /// belongs to that same branch; other branches are silently left out.
        /// </summary>
        static List<BranchHead> BuildBranchHeadList(
            uint orgId,
            RepId repId,
            List<BranchRow> branches,
            StorageFiles storageFiles)
        {
            if (branches.Count == 0)
                return new List<BranchHead>();

            List<int> csetIds = new List<int>();
            foreach (BranchRow branch in branches)
                csetIds.Add(branch.ChangesetId);

            // Head changesets are read in one batch and keyed by changeset number for the lookup
            // in the loop.
            Dictionary<int, ChangesetRow> mappedCsets =
                FindMappedChangesets(orgId, csetIds, repId, storageFiles);

            List<BranchHead> heads = new List<BranchHead>(branches.Count);

            for (int i = 0; i < branches.Count; i++)
            {
                BranchRow branch = branches[i];

                // A ChangesetId of -1 marks a branch with no head, which has nothing to report.
                if (branch.ChangesetId == -1)
                    continue;

                // The indexer throws KeyNotFoundException if a non-negative head id has no row in
                // the changesets file.
                ChangesetRow cset = mappedCsets[branch.ChangesetId];

                // A head that is incomplete, or that is recorded under another branch, is not
                // reported as this branch's head.
                if (!cset.IsComplete || cset.BranchId != branch.Id)
                    continue;

                BranchHead head = new BranchHead();

                head.Branch =
                    BranchRow.GetGuid(ref branch);

                head.Changeset =
                    ChangesetRow.GetGuid(ref cset);

                heads.Add(head);
            }
            return heads;
        }

        /// <summary>
        /// Single-branch variant that reads the comment on its own before delegating to the
        /// overload that takes a ready comment.
        /// </summary>
        static BranchInfo BuildBranchInfo(
            uint orgId,
            RepId repId,
            BranchRow branch,
            string name,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            string comment = GetComment(
                orgId, repId, branch.Id, storageFiles, blobIndexCache);
            return BuildBranchInfo(
                orgId, repId, branch, name, comment, seidCache);
        }

        /// <summary>
        /// Returns null for an empty row; otherwise copies the row's fields and resolves the owner
        /// through the SeidCache.
        /// </summary>
        static BranchInfo BuildBranchInfo(
            uint orgId, RepId repId, BranchRow branch,
            string name, string comment, SeidCache seidCache)
        {
            if (BranchRow.IsEmpty(ref branch))
                return null;

            BranchInfo branchInfo = new BranchInfo();

            branchInfo.Id = branch.Id;
            branchInfo.RepId = repId;

            branchInfo.Name = name;

            branchInfo.ParentBranch = branch.ParentId;
            branchInfo.Changeset = branch.ChangesetId;

            branchInfo.Comment = comment;
            // The stored timestamp is passed to the DateTime ticks constructor, giving a value
            // with unspecified Kind that the code treats as UTC.
            branchInfo.UtcTimeStamp = new DateTime(branch.Timestamp);

            branchInfo.FIdOwner = branch.OwnerId;

            branchInfo.FIdAcl = branch.AclId;
            branchInfo.Owner = seidCache.GetRepositorySeid(
                orgId, repId, branch.OwnerId);

            branchInfo.GUID = BranchRow.GetGuid(ref branch);

            // Every branch read here is marked as smart; no field of the row is consulted for
            // this.
            branchInfo.IsSmart = true;
            return branchInfo;
        }

        /// <summary>
        /// Sets ParentGUID on each replicated info by reading the parent changesets of the given
        /// rows in one batch.
        /// </summary>
        static void FillParentGuids(
            uint orgId,
            List<ReplicatedChangesetInfo> replicatedCsetInfos,
            List<ChangesetRow> changesets,
            RepId repId,
            StorageFiles storageFiles)
        {
            // Collects parent numbers of the changeset rows; the lookup below uses each info's
            // ParentId, so both lists must describe the same changesets.
            List<int> csetIds = new List<int>(changesets.Count);
            foreach (ChangesetRow cset in changesets)
                csetIds.Add(cset.ParentId);

            Dictionary<int, ChangesetRow> mappedCsets =
                FindMappedChangesets(orgId, csetIds, repId, storageFiles);

            for (int i = 0; i < replicatedCsetInfos.Count; i++)
            {
                ReplicatedChangesetInfo cset = replicatedCsetInfos[i];

                // A negative parent id marks a changeset without a parent, whose ParentGUID stays
                // unset.
                if (cset.ParentId < 0)
                    continue;

                // Expects every non-negative parent id to resolve; a parent absent from the
                // changesets file makes the indexer throw KeyNotFoundException.
                ChangesetRow parent = mappedCsets[(int)cset.ParentId];

                cset.ParentGUID =
                    ChangesetRow.GetGuid(ref parent);
            }
        }

        /// <summary>
        /// Wraps the single id in a one-item list so the bulk comment reader can be reused, then
        /// takes its only result.
        /// </summary>
        static string GetComment(
            uint orgId,
            RepId repId,
            int objId,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> ids = new List<int>(1);
            ids.Add(objId);

            return CommentReader.ReadComments(
                orgId,
                repId,
                ids,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles)[0];
        }

        /// <summary>
        /// Returns comments aligned by index with branches, the order the callers depend on.
        /// </summary>
        static List<string> GetComments(
            uint orgId,
            RepId repId,
            List<BranchRow> branches,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> ids = new List<int>(branches.Count);
            foreach (BranchRow branch in branches)
                ids.Add(branch.Id);

            return CommentReader.ReadComments(
                orgId,
                repId,
                ids,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);
        }

        /// <summary>
        /// Reads the requested changesets and keys them by changeset number, not object id; ids
        /// with no matching row are simply absent from the dictionary.
        /// </summary>
        static Dictionary<int, ChangesetRow> FindMappedChangesets(
            uint orgId,
            List<int> csetIds,
            RepId repId,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> msCsets = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<int, ChangesetRow> result =
                new Dictionary<int, ChangesetRow>(csetIds.Count);

            foreach (ChangesetRow msCset in msCsets)
                result.Add(msCset.ChangesetId, msCset);

            return result;
        }

        /// <summary>
        /// Fills only identity, parent, owner and time; name and comment are set later by
        /// GetSyncBranches once the info is matched to a request.
        /// </summary>
        static ServerSyncBranchInfo BuildServerSyncBranchInfo(
            uint orgId,
            RepId repId,
            ref BranchRow branch,
            Guid brGuid,
            SeidCache seidCache)
        {
            ServerSyncBranchInfo branchInfo = new ServerSyncBranchInfo();

            branchInfo.Id = branch.Id;
            branchInfo.ParentBranch = branch.ParentId;
            branchInfo.FIdOwner = branch.OwnerId;
            branchInfo.Owner = seidCache.GetRepositorySeid(
                orgId, repId, branch.OwnerId);
            branchInfo.UtcTimeStamp = new DateTime(branch.Timestamp);
            branchInfo.GUID = brGuid;

            return branchInfo;
        }

        /// <summary>
        /// Orders replicated changesets by object Id, ascending.
        /// </summary>
        class ChangesetObjIdComparer : IComparer<ReplicatedChangesetInfo>
        {
            int IComparer<ReplicatedChangesetInfo>.Compare(
                ReplicatedChangesetInfo x, ReplicatedChangesetInfo y)
            {
                // Subtracts the two long ids and casts the difference to int to get the sign of
                // the comparison.
                return (int)(x.Id - y.Id);
            }
        }

        /// <summary>
        /// Orders branches by parent branch id and, for the same parent, by branch id, so children
        /// of one parent end up next to each other.
        /// </summary>
        class ParentBranchComparer : IComparer<BranchInfo>
        {
            int IComparer<BranchInfo>.Compare(
                  BranchInfo x, BranchInfo y)
            {
                // Example: parents 1 and 3 give -2, so the first branch sorts earlier; equal
                // parents fall through to the id comparison.
                int res = (int)(x.ParentBranch - y.ParentBranch);

                if (res == 0)
                    return (int)(x.Id - y.Id);

                return res;
            }
        }

        const char BRANCH_PATH_SEPARATOR = '/';
    }
}

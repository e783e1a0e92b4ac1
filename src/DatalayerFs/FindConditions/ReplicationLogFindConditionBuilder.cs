/*
 * Turns one replication log query predicate into a condition over ReplicationLogRow. Id, date and
 * package predicates test row fields through functions built by FieldConditionBuilder. Owner,
 * source repository and source server predicates are first resolved into id sets, and each row is
 * then checked by membership. The branch predicate works in two stages. It collects the object ids
 * of matching changesets and branches, maps them to replication log ids through
 * ReplicationLogQuery, and then matches rows by their own Id.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class ReplicationLogFindConditionBuilder
    {
        internal static IFindCondition<ReplicationLogRow> BuildFromPredicate(
            uint orgId,
            RepId repId,
            Predicate predicate,
            StorageFiles storageFiles)
        {
            switch (predicate.FieldType)
            {
                case EnumQueryAttributeType.ReplicationLogBranch:
                    return FindByReplicationLogBranch.Build(orgId, repId,
                        FieldConditionBuilder.BuildIntCondition(predicate), storageFiles);

                case EnumQueryAttributeType.ReplicationLogDate:
                    return new FindByReplicationLogDate(
                    FieldConditionBuilder.BuildDateCondition(predicate));

                case EnumQueryAttributeType.ReplicationLogId:
                    return new FindByReplicationLogId(
                        FieldConditionBuilder.BuildIntCondition(predicate));

                case EnumQueryAttributeType.ReplicationLogOwner:
                    return FindByReplicationLogOwner.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.SourceRepository:
                    return FindByReplicationLogSourceRepository.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                case EnumQueryAttributeType.SourceServer:
                    return FindByReplicationLogSourceServer.Build(orgId, repId,
                        FieldConditionBuilder.BuildStringCondition(predicate), storageFiles);

                // The package attribute is a boolean condition handled by
                // FindByReplicationLogPackageCondition.
                case EnumQueryAttributeType.ReplicationLogPackage:
                    return new FindByReplicationLogPackageCondition(
                    FieldConditionBuilder.BuildBooleanCondition(predicate));
            }

            // Unsupported field types throw NotSupportedException naming the type.
            throw new System.NotSupportedException(
                string.Format("The condition {0} is not supported yet.",
                predicate.FieldType));
        }
    }

    /// <summary>
    /// Tests the row's Id with an integer condition.
    /// </summary>
    internal class FindByReplicationLogId : IFindCondition<ReplicationLogRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByReplicationLogId(System.Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mCondition(current.Id);
        }

        readonly System.Func<int, bool> mCondition;
    }

    /// <summary>
    /// Tests the row's Timestamp, a long, with a date function from FieldConditionBuilder.
    /// </summary>
    internal class FindByReplicationLogDate : IFindCondition<ReplicationLogRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByReplicationLogDate(System.Func<long, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mCondition(current.Timestamp);
        }

        readonly System.Func<long, bool> mCondition;
    }

    /// <summary>
    /// Matches rows whose ReplicationSourceId is in a precomputed set; both the source repository
    /// and source server builders end here.
    /// </summary>
    internal class FindByReplicationLogReplicationSourceIds
        : IFindCondition<ReplicationLogRow>
    {
        //For performance it's important not to allocate dictionaries here!
        internal FindByReplicationLogReplicationSourceIds(System.Collections.Generic.HashSet<int> replicationSourceIds)
        {
            mReplicationSourceIds = replicationSourceIds;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mReplicationSourceIds.Contains(current.ReplicationSourceId);
        }

        readonly System.Collections.Generic.HashSet<int> mReplicationSourceIds;
    }

    internal static class FindByReplicationLogSourceRepository
    {
        internal static IFindCondition<ReplicationLogRow> Build(uint orgId, RepId repId,
            System.Func<string, bool> sourceRepNameCondition, StorageFiles storageFiles)
        {
            // Replication sources whose repository name passes the condition are gathered into an
            // id set once, before any log row is tested.
            System.Collections.Generic.HashSet<int> sourceIds = ReplicationSourceQuery.
                FindReplicationSourceIds(
                orgId, repId,
                new FindByReplicationSourceRepositoryName(sourceRepNameCondition),
                storageFiles);

            return new FindByReplicationLogReplicationSourceIds(sourceIds);
        }
    }

    internal static class FindByReplicationLogSourceServer
    {
        internal static IFindCondition<ReplicationLogRow> Build(uint orgId, RepId repId,
            System.Func<string, bool> serverCondition, StorageFiles storageFiles)
        {
            // Same as the repository case, but replication sources are selected by server.
            System.Collections.Generic.HashSet<int> sourceIds = ReplicationSourceQuery.
                FindReplicationSourceIds(
                orgId, repId,
                new FindByReplicationSourceServer(serverCondition),
                storageFiles);

            return new FindByReplicationLogReplicationSourceIds(sourceIds);
        }
    }

    internal static class FindByReplicationLogBranch
    {
        internal static IFindCondition<ReplicationLogRow> Build(uint orgId, RepId repId,
            System.Func<int, bool> brIdCondition, StorageFiles storageFiles)
        {
            // Starts with the object ids of changesets on matching branches; the branch ids are
            // added to the same set next.
            System.Collections.Generic.HashSet<int> objIds = ChangesetQuery.FindChangesetObjIdsForBranch(orgId, repId, brIdCondition, storageFiles);
            // Adds the branch object ids to objIds in place, so logs tied to a branch itself are
            // found as well as logs tied to its changesets.
            AddBranchesByIdCondition(orgId, repId, brIdCondition, storageFiles, objIds);
            // The object ids are mapped to replication log ids, and rows are then matched on their
            // own Id, not on a branch field.
            return new FindByReplicationLogIds(
                ReplicationLogQuery.FindReplicationLogIdsForObjectIds(orgId, repId, objIds, storageFiles));
        }

        /// <summary>
        /// Reads the branches file with the branch id condition and adds each matching row's Id to
        /// the caller's set; with no matches the set is left unchanged.
        /// </summary>
        static void AddBranchesByIdCondition(
                    uint orgId,
                    RepId repId,
                    System.Func<int, bool> brIdCondition,
                    StorageFiles storageFiles,
                    System.Collections.Generic.HashSet<int> objIds)
        {
            System.Collections.Generic.List<BranchRow> branchRows = BranchReader.Read(
                new FindByBranchIdCondition(brIdCondition),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            foreach (BranchRow row in branchRows)
            {
                objIds.Add(row.Id);
            }
        }
    }

    /// <summary>
    /// Matches rows whose Id is in the given set; the set is stored as given.
    /// </summary>
    internal class FindByReplicationLogIds : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogIds(System.Collections.Generic.HashSet<int> replicationLogIds)
        {
            mReplicationLogIds = replicationLogIds;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mReplicationLogIds.Contains(current.Id);
        }

        System.Collections.Generic.HashSet<int> mReplicationLogIds;
    }

    internal class FindByReplicationLogOwner : IFindCondition<ReplicationLogRow>
    {
        public FindByReplicationLogOwner(System.Collections.Generic.HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        /// <summary>
        /// Resolves owner names to seid ids through SeidQuery, so each row test is one lookup on
        /// OwnerId.
        /// </summary>
        internal static IFindCondition<ReplicationLogRow> Build(
            uint orgId, RepId repId,
            System.Func<string, bool> seidNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByReplicationLogOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, seidNameCondition, storageFiles));
        }

        public bool Matches(ref ReplicationLogRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        readonly System.Collections.Generic.HashSet<int> mOwnerIds;
    }
}

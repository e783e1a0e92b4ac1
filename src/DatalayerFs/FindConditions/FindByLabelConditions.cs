/*
 * Builds the per-row conditions that decide which label rows a label search keeps. Most builders
 * turn a condition on related data into a set of ids by reading storage files once when Build
 * runs. That related data is replication logs, replication sources, owners or changesets. The
 * returned condition then only does a hash-set lookup on each label row. The replication builders
 * run two queries in turn: first they find the matching replication sources, then the log entries
 * for those sources, and those entries' object ids become the label ids. The comment condition
 * instead looks up each label's comment at match time.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByLabelReplicationLogDate
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            // The query runs here, when Build is called, so the storage files are read once and
            // Matches never touches them. The object ids the matching log entries record are used
            // directly as the label ids to keep.
            var replicationLogIds =
                DataQueries.ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                    orgId,
                    repId,
                    replicationLogDateCondition,
                    storageFiles);

            return new FindByLabelIds(replicationLogIds);
        }
    }

    internal static class FindByLabelReplicationSourceRepository
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> repositoryNameCondition,
            StorageFiles storageFiles)
        {
            // First the repository name condition becomes the ids of matching replication sources.
            // Those ids then select log entries, so a label matches only if a log entry for one of
            // those sources recorded its id.
            var sourceIds = DataQueries.ReplicationSourceQuery.FindReplicationSourceIds(orgId,
                repId,
                new FindByReplicationSourceRepositoryName(repositoryNameCondition),
                storageFiles);

            var replicationLogIds = DataQueries.ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId,
                repId,
                new FindByReplicationLogReplicationSourceIds(sourceIds),
                storageFiles);

            return new FindByLabelIds(replicationLogIds);
        }
    }

    internal static class FindByLabelReplicationSourceServer
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId, RepId repId,
            Func<string, bool> serverCondition,
            StorageFiles storageFiles)
        {
            // This is the same two-query lookup as the repository-name builder, with the condition
            // applied to the source server.
            var sourceIds = DataQueries.ReplicationSourceQuery.FindReplicationSourceIds(orgId,
                repId,
                new FindByReplicationSourceServer(serverCondition),
                storageFiles);

            var replicationLogIds = DataQueries.ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId,
                repId,
                new FindByReplicationLogReplicationSourceIds(sourceIds),
                storageFiles);

            return new FindByLabelIds(replicationLogIds);
        }
    }

    internal static class FindByLabelReplicationSourceId
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> sourceIdContidion,
            StorageFiles storageFiles)
        {
            // This is the same two-query lookup, filtering replication sources by their numeric
            // id.
            var sourceIds = DataQueries.ReplicationSourceQuery.FindReplicationSourceIds(orgId,
                repId,
                new FindByReplicationSourceId(sourceIdContidion),
                storageFiles);

            var replicationLogIds = DataQueries.ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId,
                repId,
                new FindByReplicationLogReplicationSourceIds(sourceIds),
                storageFiles);

            return new FindByLabelIds(replicationLogIds);
        }
    }

    /// <summary>
    /// Keeps label rows whose Id is in a precomputed set, so each test costs one hash lookup
    /// whatever the set size.
    /// </summary>
    internal class FindByLabelIds : IFindCondition<LabelRow>
    {
        private HashSet<int> mTargetLabelIds;

        internal FindByLabelIds(HashSet<int> labelIds)
        {
            // The set is stored as passed, not copied, so later changes by the caller change which
            // rows match.
            mTargetLabelIds = labelIds;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mTargetLabelIds.Contains(current.Id);
        }
    }

    internal class FindByLabelComment : IFindCondition<LabelRow>
    {
        private Func<string, bool> mCommentCondition;
        private CommentFinder mCommentFinder;

        internal FindByLabelComment(Func<string, bool> commentCondition, CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            // Unlike the set-based conditions, this fetches the label's comment for every row
            // tested.
            return mCommentCondition(mCommentFinder.GetComment(current.Id));
        }
    }

    internal class FindByLabelOwner : IFindCondition<LabelRow>
    {
        private HashSet<int> mOwnerIds;

        /// <summary>
        /// The constructor is private, so instances come only from Build, which resolves the owner
        /// names before any row is tested.
        /// </summary>
        private FindByLabelOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // The owner name condition is turned once into the set of matching seid ids, and rows
            // are then compared by OwnerId alone.
            return new FindByLabelOwner(
                SeidQuery.FindRepositorySeidIdsForName(orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }
    }

    internal static class FindByLabelBranch
    {
        internal static IFindCondition<LabelRow> Build(uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<ChangesetRow> findChangesetForBrIds =
                new FindByChangesetBranchIdCondition(brIdCondition);

            // Reads the repository's changesets file and keeps only the changesets whose branch id
            // satisfies the condition.
            List<ChangesetRow> foundChangesets =
                ChangesetReader.Read(findChangesetForBrIds,
                    storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // Only changeset ids are kept; the set collapses duplicates.
            HashSet<int> changesetIds = new HashSet<int>();

            foreach(ChangesetRow changeset in foundChangesets)
            {
                changesetIds.Add(changeset.ChangesetId);
            }

            return new FindByLabelChangesetIds(changesetIds);
        }
    }
}

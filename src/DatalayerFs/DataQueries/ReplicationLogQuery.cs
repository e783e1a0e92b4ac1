/*
 * Translates between replication log entries and object ids through two files: the replication log
 * and a mapping file that pairs ids with offsets into that log. Lookups by log id or by date each
 * build a find condition and share FindObjectIdsForReplicationLogCondition, which scans the log
 * for matching offsets and maps them to ids. FindReplicationLogIdsForObjectIds goes the other way,
 * from object ids through their offsets to the log rows and their Ids.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    static class ReplicationLogQuery
    {
        internal static HashSet<int> FindObjectIdsForReplicationLogIdCondition(
            uint orgId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            // Wraps the id predicate in a find condition so it can take the shared offset-based
            // path.
            return FindObjectIdsForReplicationLogCondition(
                orgId,
                repId,
                new FindByReplicationLogId(replicationLogIdCondition),
                storageFiles);
        }

        internal static HashSet<int> FindObjectIdsForReplicationLogDateCondition(
            uint orgId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            // Same path as the id lookup, with the predicate applied to each row's date value.
            return FindObjectIdsForReplicationLogCondition(
                orgId,
                repId,
                new FindByReplicationLogDate(replicationLogDateCondition),
                storageFiles);
        }

        /// <summary>
        /// Both steps must use the same repository's log and mapping files, since the offsets found
        /// in the log are resolved in the mapping file.
        /// </summary>
        internal static HashSet<int> FindObjectIdsForReplicationLogCondition(
            uint orgId,
            RepId repId,
            IFindCondition<ReplicationLogRow> condition,
            StorageFiles storageFiles)
        {
            HashSet<long> offsets = ReplicationLogReader.
                FindReplicationsLogOffsets(
                    condition,
                    storageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            return IdOffsetIndexReader.FindIdsForOffsets(
                offsets,
                storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));
        }

        internal static HashSet<int> FindReplicationLogIdsForObjectIds(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles)
        {
            // The mapping file is read for the given object ids, and the log rows are then read at
            // the offsets it gives.
            IdOffsetIndexRow[] indexes = IdOffsetIndexReader.ReadIndexes(
                new List<int>(objIds),
                storageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));

            List<ReplicationLogRow> replicationLogRows =
                ReplicationLogReader.ReadFromOffsets(
                    indexes,
                    storageFiles.GetRepositoryReplicationLogFile(orgId, repId));

            // Collected into a set, so a log Id reached from several rows appears once.
            HashSet<int> replicationLogIds = new HashSet<int>();

            foreach(ReplicationLogRow row in replicationLogRows)
            {
                replicationLogIds.Add(row.Id);
            }

            return replicationLogIds;
        }
    }
}

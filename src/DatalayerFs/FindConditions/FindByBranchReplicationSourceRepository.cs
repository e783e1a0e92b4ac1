/*
 * Finds branches replicated from repositories whose name passes a test. The replication sources
 * with a matching repository name are found first. The log entries that refer to those sources
 * then give the object ids used as branch ids, and each step reads storage once.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchReplicationSourceRepository
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<string, bool> repositoryNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> sourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                ipId,
                repId,
                new FindByReplicationSourceRepositoryName(repositoryNameCondition),
                storageFiles);

            HashSet<int> brIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                ipId,
                repId,
                new FindByReplicationLogReplicationSourceIds(sourceIds),
                storageFiles);

            return new FindByBranchIds(brIds);
        }
    }
}

/*
 * Finds branches replicated from servers that pass a test. The replication sources whose server
 * matches are found first. The log entries that refer to those sources then give the object ids
 * used as branch ids, so the second read depends on the first.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchReplicationSourceServer
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<string, bool> serverCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> sourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                ipId,
                repId,
                new FindByReplicationSourceServer(serverCondition),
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

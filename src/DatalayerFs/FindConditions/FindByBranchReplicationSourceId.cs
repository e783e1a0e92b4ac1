/*
 * Finds branches through two reads. The first finds the replication sources whose id passes the
 * test. The second finds the replication log entries that point at any of those sources, and their
 * object ids become the branch id set. The second step needs the result of the first, so the order
 * is fixed.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchReplicationSourceId
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<int, bool> sourceIdContidion,
            StorageFiles storageFiles)
        {
            HashSet<int> sourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                ipId,
                repId,
                new FindByReplicationSourceId(sourceIdContidion),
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

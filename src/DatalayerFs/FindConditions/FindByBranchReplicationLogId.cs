/*
 * Builds a branch filter from a replication log id test. ReplicationLogQuery finds, once, the
 * object ids of log entries whose id passes, and a branch matches when its Id is among them.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchReplicationLogId
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<int, bool> replicationLogIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> brIds = ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                ipId, repId, replicationLogIdCondition, storageFiles);

            return new FindByBranchIds(brIds);
        }
    }
}

/*
 * Builds a branch filter from a replication log date test. ReplicationLogQuery reads the
 * repository's replication log once for the object ids of entries whose date passes, and those ids
 * become the branch ids.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchReplicationLogDate
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<long, bool> replicationLogDateCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> brIds = ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                ipId, repId, replicationLogDateCondition, storageFiles);

            return new FindByBranchIds(brIds);
        }
    }
}

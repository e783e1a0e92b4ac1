/*
 * Turns a replication date predicate into a revision id filter. ReplicationLogQuery collects the
 * ids of objects whose replication log entries in this repository pass the date test, and those
 * ids become a FindByRevisionIds set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ObjReplicationSourceDate
     */
    internal static class FindByRevisionReplicationLogDate
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
             Func<long, bool> replicationLogDateCondition, StorageFiles storageFiles)
        {
            HashSet<int> objIds = ReplicationLogQuery.FindObjectIdsForReplicationLogDateCondition(
                orgId, repId, replicationLogDateCondition, storageFiles);

            return new FindByRevisionIds(objIds);
        }
    }
}

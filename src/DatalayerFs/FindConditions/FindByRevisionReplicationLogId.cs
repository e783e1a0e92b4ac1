/*
 * Turns a replication log id predicate into a revision id filter. ReplicationLogQuery collects the
 * ids of objects whose log entries pass the id test, and those ids become the match set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ObjReplicationLogId
     */
    internal static class FindByRevisionReplicationLogId
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<int, bool> replicationLogIdCondition, StorageFiles storageFiles)
        {
            HashSet<int> objIds = ReplicationLogQuery.FindObjectIdsForReplicationLogIdCondition(
                orgId, repId, replicationLogIdCondition, storageFiles);

            return new FindByRevisionIds(objIds);
        }
    }
}

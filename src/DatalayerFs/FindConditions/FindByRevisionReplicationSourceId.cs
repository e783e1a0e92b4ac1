/*
 * Turns a replication source id predicate into a revision id filter in two reads. It first finds
 * the matching replication sources, then the log entries that reference them, and their object ids
 * become the revision set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ObjReplicationSourceId
     */
    internal static class FindByRevisionReplicationSourceId
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<int, bool> sourceIdContidion, StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceId(sourceIdContidion), storageFiles);

            // An empty source set from the first step yields no object ids, so the resulting
            // condition matches no revision.
            HashSet<int> revIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            return new FindByRevisionIds(revIds);
        }
    }
}

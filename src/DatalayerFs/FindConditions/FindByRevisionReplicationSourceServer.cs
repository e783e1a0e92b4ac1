/*
 * Turns a predicate on a replication source's server name into a revision id filter. It first
 * finds the sources whose server passes, then the replication log entries referencing those
 * sources, and their object ids become the revision set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ObjReplicationSourceServer
     */
    internal static class FindByRevisionReplicationSourceServer
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<string, bool> serverCondition, StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceServer(serverCondition), storageFiles);

            HashSet<int> revIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            return new FindByRevisionIds(revIds);
        }
    }
}

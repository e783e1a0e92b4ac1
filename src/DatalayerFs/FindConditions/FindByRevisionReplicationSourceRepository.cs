/*
 * Turns a predicate on a replication source's repository name into a revision id filter. It first
 * finds the sources whose repository name passes, then the replication log entries referencing
 * those sources, and their object ids become the revision set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ObjReplicationSourceRepository
     */
    internal static class FindByRevisionReplicationSourceRepository
    {
        internal static IFindCondition<RevisionRow> Build(uint orgId, RepId repId,
            Func<string, bool> repositoryNameCondition, StorageFiles storageFiles)
        {
            HashSet<int> replicationSourceIds = ReplicationSourceQuery.FindReplicationSourceIds(
                orgId, repId, new FindByReplicationSourceRepositoryName(repositoryNameCondition), storageFiles);

            // If no source name passes, the source id set is empty, and so the returned condition
            // matches no revision.
            HashSet<int> revIds = ReplicationLogQuery.FindObjectIdsForReplicationLogCondition(
                orgId, repId, new FindByReplicationLogReplicationSourceIds(replicationSourceIds), storageFiles);

            return new FindByRevisionIds(revIds);
        }
    }
}

/*
 * Matches replication source rows whose Id appears in a given list. The list is copied once into a
 * HashSet, so each Matches call is a single set lookup, duplicates in the list are harmless and an
 * empty list matches nothing.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceIds : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceIds(
           List<int> replicationSourceIds)
        {
            mTargetReplicationSourceIds = new HashSet<int>(replicationSourceIds);
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mTargetReplicationSourceIds.Contains(current.Id);
        }

        private HashSet<int> mTargetReplicationSourceIds;
    }
}

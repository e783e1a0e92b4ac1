/*
 * Filters replication source rows by passing each row's Id to an IdCondition predicate, the alias
 * for Func<int, bool>. ReplicationSourceFindConditionBuilder creates it for SourceId query
 * predicates.
 */
using DatalayerFs.Serializers;
using IdCondition = System.Func<int, bool>;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceIdCondition : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceIdCondition(IdCondition idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mIdCondition(current.Id);
        }

        private IdCondition mIdCondition;
    }
}

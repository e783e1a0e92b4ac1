/*
 * Filters replication source rows by applying a caller-supplied string predicate to each row's
 * Repository. ReplicationSourceFindConditionBuilder builds it for SourceRepository query
 * predicates through FieldConditionBuilder.BuildStringCondition.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceRepositoryCondition : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceRepositoryCondition(
            System.Func<string, bool> repoCondition)
        {
            mRepoCondition = repoCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mRepoCondition(current.Repository);
        }

        private System.Func<string, bool> mRepoCondition;
    }
}

/*
 * Filters replication source rows by applying a string predicate to each row's Server.
 * ReplicationSourceFindConditionBuilder builds it for SourceServer query predicates via
 * FieldConditionBuilder.BuildStringCondition.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceServerCondition : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceServerCondition(
            System.Func<string, bool> serverCondition)
        {
            mServerCondition = serverCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mServerCondition(current.Server);
        }

        private System.Func<string, bool> mServerCondition;
    }
}

/*
 * Filters replication source rows by handing each row's Server string to a caller-supplied
 * predicate and returning its result unchanged, so the predicate alone defines the comparison.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceServer : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceServer(System.Func<string, bool> serverCondition)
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

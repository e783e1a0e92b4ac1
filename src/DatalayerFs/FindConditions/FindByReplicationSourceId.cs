/*
 * Filters replication source rows by applying a caller-supplied predicate to each row's integer
 * Id. The predicate alone decides the comparison, for example id => id > 10.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceId : IFindCondition<ReplicationSourceRow>
    {
        public FindByReplicationSourceId(
            System.Func<int, bool> idContidion)
        {
            mIdContidion = idContidion;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mIdContidion(current.Id);
        }

        private System.Func<int, bool> mIdContidion;
    }
}

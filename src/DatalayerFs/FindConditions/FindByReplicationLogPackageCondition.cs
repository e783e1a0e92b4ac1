/*
 * Filters replication log rows by package status. The caller's predicate receives each row's
 * IsPackageReplication flag, so b => b keeps package rows and b => !b keeps the others.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationLogPackageCondition : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogPackageCondition(System.Func<bool, bool> packageCondition)
        {
            mPackageCondition = packageCondition;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
        {
            return mPackageCondition(current.IsPackageReplication);
        }

        private System.Func<bool, bool> mPackageCondition;
    }
}

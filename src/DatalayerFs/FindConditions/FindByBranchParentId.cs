/*
 * Matches branch rows whose ParentId equals the given id, that is, the direct children of one
 * branch.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchParentId : IFindCondition<BranchRow>
    {
        internal FindByBranchParentId(int parentId)
        {
            mTargetParentId = parentId;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.ParentId == mTargetParentId;
        }

        int mTargetParentId;
    }
}

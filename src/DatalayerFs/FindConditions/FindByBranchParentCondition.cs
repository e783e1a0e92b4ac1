/*
 * Applies a caller-supplied int test to each branch row's ParentId, so the matches are the
 * branches whose parent id the test accepts.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchParentCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchParentCondition(Func<int, bool> parentCondition)
        {
            mParentCondition = parentCondition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mParentCondition(current.ParentId);
        }

        Func<int, bool> mParentCondition;
    }
}

/*
 * Applies a caller-supplied int test to each branch row's Id and matches the rows the test
 * accepts.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchIdCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mCondition(current.Id);
        }

        Func<int, bool> mCondition;
    }
}

/*
 * Applies a caller-supplied test to each branch row's Timestamp, held as a long, and matches the
 * rows the test accepts.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchDate : IFindCondition<BranchRow>
    {
        internal FindByBranchDate(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mDateCondition(current.Timestamp);
        }

        Func<long, bool> mDateCondition;
    }
}

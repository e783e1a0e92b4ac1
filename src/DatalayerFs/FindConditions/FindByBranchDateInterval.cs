/*
 * Matches branches whose Timestamp lies between the ticks of start and end, both ends included.
 * With start at 100 and end at 200 ticks, 100 and 200 pass and 201 fails.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchDateInterval : IFindCondition<BranchRow>
    {
        internal FindByBranchDateInterval(DateTime start, DateTime end)
        {
            mTargetStartDate = start.Ticks;
            mTargetEndDate = end.Ticks;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.Timestamp >= mTargetStartDate && current.Timestamp <= mTargetEndDate;
        }

        long mTargetStartDate;
        long mTargetEndDate;
    }
}

/*
 * Applies a caller-supplied Guid test to each branch row. On every call, a Guid is built from the
 * row's stored bytes through BranchRow.GetGuid.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchGuidCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchGuidCondition(Func<Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mGuidCondition(BranchRow.GetGuid(ref current));
        }

        Func<Guid, bool> mGuidCondition;
    }
}

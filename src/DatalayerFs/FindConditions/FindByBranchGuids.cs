/*
 * Matches branches whose guid is in a given set. The enumerable constructor copies the guids into
 * a new set, dropping duplicates. The set constructor keeps the caller's own set.
 */
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchGuids : IFindCondition<BranchRow>
    {
        internal FindByBranchGuids(IEnumerable<System.Guid> guids)
            : this(new HashSet<System.Guid>(guids))
        {
        }

        internal FindByBranchGuids(HashSet<System.Guid> guids)
        {
            mTargetGuids = guids;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mTargetGuids.Contains(BranchRow.GetGuid(ref current));
        }

        HashSet<System.Guid> mTargetGuids;
    }
}

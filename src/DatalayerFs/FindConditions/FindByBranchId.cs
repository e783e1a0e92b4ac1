/*
 * Matches the branch row whose Id equals the given id. Unlike most filters here, it is public.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByBranchId : IFindCondition<BranchRow>
    {
        public FindByBranchId(int id)
        {
            mTargetId = id;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.Id == mTargetId;
        }

        int mTargetId;
    }
}

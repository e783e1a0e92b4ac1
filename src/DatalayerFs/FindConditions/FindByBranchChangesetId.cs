/*
 * Matches branch rows whose ChangesetId equals the given changeset id, with one integer comparison
 * per row.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchChangesetId : IFindCondition<BranchRow>
    {
        internal FindByBranchChangesetId(int csetId)
        {
            mTargetChangesetId = csetId;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.ChangesetId == mTargetChangesetId;
        }

        int mTargetChangesetId;
    }
}

/*
 * Filters revision rows to those in one given changeset whose size is positive and whose type is
 * nonzero.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionChangesetIdAndNonEmptyFile : IFindCondition<RevisionRow>
    {
        internal FindByRevisionChangesetIdAndNonEmptyFile(int csetId)
        {
            mTargetCsetId = csetId;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // A row with Size 0 or Type 0 is rejected even when its changeset matches.
            return current.ChangesetId == mTargetCsetId &&
                current.Size > 0 &&
                current.Type != 0;
        }

        int mTargetCsetId;
    }
}

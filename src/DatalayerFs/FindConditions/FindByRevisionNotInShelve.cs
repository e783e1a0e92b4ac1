/*
 * Accepts only revision rows with a non-negative ChangesetId, so rows whose changeset id is
 * negative are excluded.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {
    /*
     * Security condition
     **/
    internal class FindByRevisionNotInShelve : IFindCondition<RevisionRow>
    {
        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return current.ChangesetId >= 0;
        }
    }
}

/*
 * Matches revision rows whose ChangesetId equals one fixed id. It does not filter out negative
 * ids, so a negative argument selects rows with that exact negative changeset id.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by RevisionChangsetId
     **/
    internal class FindByRevisionChangesetId : IFindCondition<RevisionRow>
    {
        internal FindByRevisionChangesetId(int csetId)
        {
            mTargetCsetId = csetId;
        }


        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return current.ChangesetId == mTargetCsetId;
        }


        int mTargetCsetId;
    }
}

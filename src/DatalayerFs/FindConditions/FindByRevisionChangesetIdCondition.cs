/*
 * Matches revision rows whose ChangesetId passes a caller-supplied integer predicate, limited to
 * non-negative changeset ids.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by RevisionChangsetId
     **/
    internal class FindByRevisionChangesetIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionChangesetIdCondition(Func<int, bool> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }


        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // A negative ChangesetId is rejected even when the predicate accepts it. For example,
            // "id < 5" does not pull in rows stored with -1 or below.
            return mCsetIdCondition(current.ChangesetId) && current.ChangesetId >= 0;
        }


        Func<int, bool> mCsetIdCondition;
    }
}

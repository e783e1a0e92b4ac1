/*
 * Matches revision rows held in a shelve by testing the shelve id encoded in a negative
 * ChangesetId.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by RevisionShelveId
     **/
    internal class FindByRevisionShelveIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionShelveIdCondition(Func<int, bool> csetIdCondition)
        {
            mCsetIdCondition = csetIdCondition;
        }


        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // The id is negated before the predicate sees it, and only rows below -1 pass. A row
            // stored with -5 is tested as 5, while rows with -1 or a non-negative id never match.
            return mCsetIdCondition(-current.ChangesetId) && current.ChangesetId < -1;
        }


        Func<int, bool> mCsetIdCondition;
    }
}

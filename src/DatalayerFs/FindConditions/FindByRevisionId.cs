/*
 * Matches the revision row whose Id equals the id given to the constructor. It is the public
 * exact-match counterpart of the predicate-based id condition.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{

    /*
     * Predicate = attribute by RevisionId
     **/
    public class FindByRevisionId : IFindCondition<RevisionRow>
    {
        public FindByRevisionId(int revId)
        {
            mTargetRevId = revId;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTargetRevId == current.Id;
        }

        int mTargetRevId;
    }
}

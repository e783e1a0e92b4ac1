/*
 * Matches revision rows by rebuilding a Guid from the row with RevisionRow.GetGuid and passing it
 * to a caller-supplied predicate, so the query can express any Guid comparison, not just equality.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by RevisionGuid according to GuidCondition
     */
    internal class FindByRevisionGuidCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionGuidCondition(Func<Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mGuidCondition(RevisionRow.GetGuid(ref current));
        }

        Func<Guid, bool> mGuidCondition;
    }
}

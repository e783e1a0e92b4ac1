/*
 * Matches revision rows by passing the row's Id to a caller-supplied integer predicate. Unlike the
 * changeset and item conditions, it puts no restriction on the row's changeset id.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by RevisionId according to IdCondition
     */
    internal class FindByRevisionIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mIdCondition(current.Id);
        }

        Func<int, bool> mIdCondition;
    }
}

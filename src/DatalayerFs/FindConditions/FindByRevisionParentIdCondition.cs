/*
 * Matches revision rows by passing the row's ParentId to a caller-supplied integer predicate. The
 * predicate decides the comparison, and rows with negative changeset ids are not excluded here.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by RevisionParentId according to ParentIdCondition
     */
    internal class FindByRevisionParentIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionParentIdCondition(Func<int, bool> parentIdCondition)
        {
            mParentIdCondition = parentIdCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mParentIdCondition(current.ParentId);
        }

        Func<int, bool> mParentIdCondition;
    }
}

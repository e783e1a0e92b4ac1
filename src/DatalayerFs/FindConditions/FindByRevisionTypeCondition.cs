/*
 * Matches revision rows by handing the row's Type, cast to int, to a caller-supplied integer
 * predicate. The cast lets a predicate built from a query field test the column.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by RevisionType according to TypeCondition
     */
    internal class FindByRevisionTypeCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionTypeCondition(Func<int, bool> typeCondition)
        {
            mTypeCondition = typeCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTypeCondition((int)current.Type);
        }

        Func<int, bool> mTypeCondition;
    }
}

/*
 * Matches revision rows whose Id is in a prebuilt set. Several Build methods here reduce
 * conditions on other files to such a set, and an empty set matches nothing.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{

    /*
     *  Multicondition
     *  Predicate = attribute by RevisionIds
     */
    internal class FindByRevisionIds : IFindCondition<RevisionRow>
    {
        internal FindByRevisionIds(HashSet<int> revIds)
        {
            mTargetRevsIds = revIds;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mTargetRevsIds.Contains(current.Id);
        }

        HashSet<int> mTargetRevsIds;
    }
}

/*
 * Matches revision rows whose Size passes a caller-supplied long predicate. The predicate decides
 * the comparison, such as a minimum or maximum size.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by RevisionSize according to SizeCondition
     */
    internal class FindByRevisionSizeCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionSizeCondition(Func<long, bool> sizeCondition)
        {
            mSizeCondition = sizeCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return mSizeCondition(current.Size);
        }

        Func<long, bool> mSizeCondition;
    }
}

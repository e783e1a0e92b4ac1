/*
 * Applies a caller-supplied int test to each attribute realization row's SourceObject id and
 * matches exactly the rows for which the test returns true.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationSourceCondition : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationSourceCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mCondition(current.SourceObject);
        }

        Func<int, bool> mCondition;
    }
}

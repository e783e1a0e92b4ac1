/*
 * Applies a caller-supplied int test to each attribute realization row's AttributeId. It behaves
 * exactly as FindByAttributeRealizationAttrIdCondition does.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationTypeCondition : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationTypeCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mCondition(current.AttributeId);
        }

        Func<int, bool> mCondition;
    }
}

/*
 * Applies a caller-supplied int test to each attribute realization row's own Id. Unlike most
 * filters here, the class and its constructor are public.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByAttributeRealizationIdCondition : IFindCondition<AttributeRealizationRow>
    {
        public FindByAttributeRealizationIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mCondition(current.Id);
        }

        Func<int, bool> mCondition;
    }
}

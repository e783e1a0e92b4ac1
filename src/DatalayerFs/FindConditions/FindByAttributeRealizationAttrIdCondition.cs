/*
 * Wraps a caller-supplied int test and applies it to each attribute realization row's attribute
 * id, so the test alone decides which rows match.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationAttrIdCondition : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttrIdCondition(Func<int, bool> attIdCondition)
        {
            mAttIdCondition = attIdCondition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow attRelRow)
        {
            return mAttIdCondition(attRelRow.AttributeId);
        }

        Func<int, bool> mAttIdCondition;
    }
}

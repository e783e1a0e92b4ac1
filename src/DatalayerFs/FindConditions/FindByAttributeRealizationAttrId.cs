/*
 * Filters attribute realization rows to those whose attribute id equals the one given, using a
 * plain integer comparison on each row.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationAttrId : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttrId(int attributeId)
        {
            mTargetAttributeId = attributeId;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.AttributeId == mTargetAttributeId;
        }

        int mTargetAttributeId;
    }
}

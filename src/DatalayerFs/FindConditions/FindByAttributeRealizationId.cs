/*
 * Selects the attribute realization row whose own Id equals the given id. Rows are compared one by
 * one, and no other field is consulted.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationId : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationId(int attributeRealizationId)
        {
            mTargetId = attributeRealizationId;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.Id == mTargetId;
        }

        int mTargetId;
    }
}

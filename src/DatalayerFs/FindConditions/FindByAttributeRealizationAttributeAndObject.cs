/*
 * Matches the attribute realization row that links one attribute to one object. Both the attribute
 * id and the source object id must equal the given values.
 */
using Codice.Utils;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationAttributeAndObject : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttributeAndObject(int attrId, int objId)
        {
            mTargetAttrId = attrId;
            mTargetObjId = objId;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.AttributeId == mTargetAttrId && current.SourceObject == mTargetObjId;
        }

        int mTargetAttrId;
        int mTargetObjId;
    }
}

/*
 * Matches attribute realization rows for one attribute id whose source object is in a given id
 * set, and both conditions must hold.
 */
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationAttrIdAndSourceIds : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationAttrIdAndSourceIds(int attributeId, List<long> objIds)
        {
            mTargetAttributeId = attributeId;

            mTargetObjIds = new HashSet<int>();

            // Ids arrive as long but rows store the source object as int, so each id is narrowed
            // once here. Duplicates collapse in the set, so [4, 4, 9] becomes {4, 9}.
            foreach (long objId in objIds)
            {
                int sourceId = (int)objId;
                mTargetObjIds.Add(sourceId);
            }
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.AttributeId == mTargetAttributeId &&
                mTargetObjIds.Contains(current.SourceObject);
        }

        int mTargetAttributeId;
        HashSet<int> mTargetObjIds;
    }
}

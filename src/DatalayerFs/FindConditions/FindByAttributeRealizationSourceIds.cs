/*
 * Matches attribute realization rows whose SourceObject is in a given set of ids, whatever their
 * attribute.
 */
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationSourceIds : IFindCondition<AttributeRealizationRow>
    {
        /// <summary>
        /// Each long id is narrowed to int to match SourceObject's type. An empty list gives an
        /// empty set, so no row matches.
        /// </summary>
        internal FindByAttributeRealizationSourceIds(List<long> objIds)
        {
            mTargetObjIds = new HashSet<int>();

            foreach (long objId in objIds)
            {
                int sourceId = (int)objId;
                mTargetObjIds.Add(sourceId);
            }
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mTargetObjIds.Contains(current.SourceObject);
        }

        HashSet<int> mTargetObjIds;
    }
}

/*
 * Matches attribute realization rows whose SourceObject equals one given id, whatever their
 * attribute id, by comparing integers row by row.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationSourceId : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationSourceId(int sourceId)
        {
            mTargetSourceId = sourceId;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return current.SourceObject == mTargetSourceId;
        }

        int mTargetSourceId;
    }
}

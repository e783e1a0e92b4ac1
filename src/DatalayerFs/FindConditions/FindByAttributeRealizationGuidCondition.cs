/*
 * Applies a caller-supplied Guid test to each attribute realization row. Before each call, the
 * row's stored guid is turned into a Guid through AttributeRealizationRow.GetGuid.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationGuidCondition : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationGuidCondition(Func<Guid, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mCondition(AttributeRealizationRow.GetGuid(ref current));
        }

        Func<Guid, bool> mCondition;
    }
}

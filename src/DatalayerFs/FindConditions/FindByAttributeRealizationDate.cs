/*
 * Applies a caller-supplied test to each attribute realization row's Timestamp, a long. The test
 * must therefore be built for the same long date form the rows store.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationDate : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationDate(Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(
            ref AttributeRealizationRow attributeRealizationRow)
        {
            return mDateCondition(attributeRealizationRow.Timestamp);
        }

        Func<long, bool> mDateCondition;
    }
}

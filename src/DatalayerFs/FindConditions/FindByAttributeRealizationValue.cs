/*
 * Matches attribute realization rows whose ValueOffset is in a set of offsets the caller has
 * already worked out. Values are matched by offset and never read here.
 */
using System.Collections.Generic;
using Codice.Utils;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByAttributeRealizationValue : IFindCondition<AttributeRealizationRow>
    {
        internal FindByAttributeRealizationValue(HashSet<long> valueOffsets)
        {
            mValidValueOffsets = valueOffsets;
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            return mValidValueOffsets.Contains(current.ValueOffset);
        }

        HashSet<long> mValidValueOffsets;
    }
}

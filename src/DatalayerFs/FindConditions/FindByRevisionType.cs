/*
 * Matches revision rows whose Type equals one target type. This is an exact comparison, not the
 * bit-mask test used by the merge conditions.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionType : IFindCondition<RevisionRow>
    {
        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return current.Type == mTargetType;
        }

        internal FindByRevisionType(short targetType)
        {
            mTargetType = (byte)targetType;
        }

        private byte mTargetType;
    }
}

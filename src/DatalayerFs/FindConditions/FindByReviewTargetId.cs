/*
 * Matches review rows that point at one object. The ObjectType is cast to byte once in the
 * constructor to compare with the row's TargetType, and both the type and TargetId must agree.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTargetId : IFindCondition<ReviewRow>
    {
        internal FindByReviewTargetId(int id, ObjectType type)
        {
            mTargetId = id;
            mTargetType = (byte)type;
        }

        bool IFindCondition<ReviewRow>.Matches(
            ref ReviewRow current)
        {
            return (current.TargetType == mTargetType)
                && (current.TargetId == mTargetId);
        }

        private int mTargetId;
        private byte mTargetType;
    }
}

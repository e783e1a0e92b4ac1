/*
 * Matches review rows whose TargetType equals one ObjectType, stored as a byte, and whose TargetId
 * is in a given collection copied into a HashSet. The type test runs first and skips the set
 * lookup when it fails.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewTargetIds : IFindCondition<ReviewRow>
    {
        internal FindByReviewTargetIds(
            ICollection<int> ids, ObjectType type)
        {
            mTargetIds = new HashSet<int>(ids);
            mTargetType = (byte)type;
        }

        bool IFindCondition<ReviewRow>.Matches(
            ref ReviewRow current)
        {
            return current.TargetType == mTargetType
                && mTargetIds.Contains(current.TargetId);
        }

        private HashSet<int> mTargetIds;
        private byte mTargetType;
    }
}

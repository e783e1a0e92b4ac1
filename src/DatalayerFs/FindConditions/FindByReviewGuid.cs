/*
 * Matches review rows whose stored Guid bytes equal one target Guid, taken once as a byte array in
 * the constructor.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by ReviewGuid
     **/
    internal class FindByReviewGuid : IFindCondition<ReviewRow>
    {
        byte[] mTargetGuid;

        internal FindByReviewGuid(Guid reviewGuid)
        {
            mTargetGuid = reviewGuid.ToByteArray();
        }

        unsafe bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // Pins the row's fixed byte buffer so it can be indexed. The loop reads as many bytes
            // as the target array holds and returns false at the first mismatch.
            fixed (byte* b = &current.Guid.FixedElementField)
            {
                for (int i = 0; i < mTargetGuid.Length; i++)
                {
                    if (b[i] != mTargetGuid[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}

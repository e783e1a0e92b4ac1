/*
 * Matches revision rows whose stored Guid bytes equal one target Guid, taken once as a byte array
 * in the constructor.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by RevisionGuid
     **/
    internal class FindByRevisionGuid : IFindCondition<RevisionRow>
    {
        byte[] mTargetGuid;

        internal FindByRevisionGuid(Guid guid)
        {
            mTargetGuid = guid.ToByteArray();
        }

        unsafe bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // Pins the row's fixed byte buffer so it can be indexed. The loop reads as many bytes
            // as the target array holds and returns false at the first differing byte.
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

/*
 * Matches the branch whose stored guid bytes equal a given Guid. The target is kept as the 16
 * bytes from Guid.ToByteArray. They are compared byte by byte with the row's fixed guid buffer,
 * stopping at the first difference.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchGuid : IFindCondition<BranchRow>
    {
        internal FindByBranchGuid(Guid guid)
        {
            mTargetGuid = guid.ToByteArray();
        }

        unsafe bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            fixed (byte* pCurrentGuid = current.Guid)
            {
                for (int i = 0; i < mTargetGuid.Length; i++)
                {
                    if (mTargetGuid[i] != pCurrentGuid[i])
                        return false;
                }
                return true;
            }
        }

        byte[] mTargetGuid;
    }
}

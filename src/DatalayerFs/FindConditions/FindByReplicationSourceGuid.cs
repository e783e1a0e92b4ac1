/*
 * Matches replication source rows whose stored GUID bytes equal a target GUID. The target is
 * converted once to its 16-byte ToByteArray form, and Matches compares it byte by byte, returning
 * false at the first difference.
 */
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceGuid : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceGuid(Guid guid) 
        {
            mTargetGuid = guid.ToByteArray();
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            for(int i = 0; i < 16; i++)
            { 
                if (current.Guid[i] != mTargetGuid[i])
                    return false;
            }

            return true;
        }

        private byte[] mTargetGuid;
    }
}

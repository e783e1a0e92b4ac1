/*
 * Serializable record of a merge from a source to a destination revision id, with a short type and
 * a LinkRealId.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedRevisionMerge
    {
        public long SrcRevId;
        public long DstRevId;
        public short Type;

        public long LinkRealId;
    }
}

/*
 * Serializable record of an item moved between two directory revisions, keeping the id and path on
 * each side.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedMoveRealization : RepObjectInfo
    {
        public long ItemId;
        public long SrcDirRevId;
        public string SrcCMPath;
        public long DstDirRevId;
        public string DstCMPath;
    }
}

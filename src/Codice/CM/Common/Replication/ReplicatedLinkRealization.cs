/*
 * Serializable record of a link id that joins a source id to a destination id.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedLinkRealization : RepObjectInfo
    {
        public long LinkId;
        public long SrcId;
        public long DstId;
    }
}

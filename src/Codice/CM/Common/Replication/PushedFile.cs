/*
 * Serializable pairing of a source revision description with a destination revision id.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class PushedFile
    {
        public RevisionInfo SrcRevInfo;
        public long DstRevId;
    }
}

/*
 * Serializable record that pairs a revision id with a segment number and the bLast flag.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public struct ArchiveSegment
    {
        public long RevId;
        public ulong Segment;
        public bool bLast;
    }
}

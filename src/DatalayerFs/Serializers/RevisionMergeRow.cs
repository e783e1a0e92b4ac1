/*
 * Lays out a packed row that links two revisions through a merge.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential,Pack=1)]
    public struct RevisionMergeRow
    {
        /// <summary>
        /// Four Int32 fields and one short give 4+4+2+4+4 = 18 bytes; LinkRealizationId follows
        /// 4+4+2+4 bytes, so it starts at offset 14.
        /// </summary>
        public const int StructSize = 18;
        internal const int LinkRealizationFieldOffset = 14;
        internal const short VERSION = 1;
        internal Int32 SourceRevisionId;
        internal Int32 DestinationRevisionId;
        internal short Type;
        internal Int32 DestinationChangesetId;
        internal Int32 LinkRealizationId;
    }
}

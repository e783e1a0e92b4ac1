/*
 * Lays out a packed row of a 64-bit timestamp and a 32-bit count: 8 plus 4 bytes, 12 in total,
 * with no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct RepositoryWritingActivityRow
    {
        public const int StructSize = sizeof(long) + sizeof(uint);
        internal const short VERSION = 1;

        public Int64 Timestamp;
        public UInt32 Count;
    }
}

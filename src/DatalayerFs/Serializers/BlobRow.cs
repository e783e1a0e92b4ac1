/*
 * Describes one stored blob: a 7-byte fixed header of compression, last-segment flag and length,
 * followed by Length data bytes held in Data. Data is a managed array that is read and written
 * separately, so StructFixedSize, not the struct's size, is the header length on disk. Empty is
 * marked by Length and Compression both being set to -1 in the static constructor.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct BlobRow
    {
        public const short VERSION = 1;
        public const int StructFixedSize =
            sizeof(short) + // Compression
            sizeof(bool)  + // IsLast
            sizeof(int);    // Length

        public short Compression;
        public bool IsLast;
        public int Length;
        public byte[] Data;

        /// <summary>
        /// 3 bytes: the length follows the 2-byte compression and the 1-byte flag.
        /// </summary>
        internal const int LengthFieldOffset = sizeof(short) // Compression
            + sizeof(bool);                                  // IsLast

        internal static readonly BlobRow Empty = new BlobRow();

        static BlobRow()
        {
            Empty.Length = -1;
            Empty.Compression = -1;
        }

        internal static bool IsEmpty(BlobRow row)
        {
            // Both fields must be -1; a real row read from disk with a zero length does not count
            // as empty.
            return row.Length == Empty.Length && row.Compression == Empty.Compression;
        }
    }
}

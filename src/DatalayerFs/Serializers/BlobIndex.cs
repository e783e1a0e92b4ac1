/*
 * Defines the 21-byte packed index record that maps an object's data segment and type to a global
 * offset in the blob data files. BlobWriter appends these records, and BlobReader scans them in
 * StructSize steps starting after the file header. An ObjectId of -1 marks the Empty record.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct BlobIndex
    {
        public const short VERSION = 1;
        /// <summary>
        /// 4 + 8 + 1 + 8 = 21 bytes; with Pack=1 this is also the stride between records, so Offset
        /// is not 8-byte aligned.
        /// </summary>
        public const int StructSize = sizeof(int) // ObjectId
            + sizeof(long)                        // Segment
            + sizeof(byte)                        // Type
            + sizeof(long)                        // Offset
            ;

        public int ObjectId;
        public long Segment;
        public byte Type;
        public long Offset;

        internal static readonly BlobIndex Empty = new BlobIndex(-1);

        BlobIndex(int objectId)
        {
            this.ObjectId = objectId;
            this.Segment = 0;
            this.Type = 0;
            this.Offset = 0;
        }

        internal static bool IsEmpty(BlobIndex index)
        {
            return index.ObjectId == Empty.ObjectId;
        }
    }
}

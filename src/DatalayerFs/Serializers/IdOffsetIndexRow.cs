using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Maps an object id to the offset of its data in another file: the revisions, trees and
    /// child items indexes and the replication log mappings use it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct IdOffsetIndexRow
    {
        internal const short VERSION = 1;

        public int Id;
        public long Offset;

        /// <summary>
        /// 4 + 8 = 12 bytes per index record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + sizeof(long)                        // Offset
            ;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly IdOffsetIndexRow Empty = new IdOffsetIndexRow(-1, -1);

        public IdOffsetIndexRow(int id, long offset)
        {
            this.Id = id;
            this.Offset = offset;
        }
    }
}

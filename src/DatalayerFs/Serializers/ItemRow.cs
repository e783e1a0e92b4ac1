/*
 * A 33-byte item record laid out with Pack=1, so its fields sit without padding and match
 * StructSize; ItemWriter fills it and ItemReader returns it.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct ItemRow
    {
        internal const short VERSION = 1;

        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public long Timestamp;
        public byte Type;

        /// <summary>
        /// 4 + 16 + 4 + 8 + 1 = 33 bytes per item record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(long)                        // Timestamp
            + sizeof(byte)                        // Type
            ;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly ItemRow Empty = new ItemRow(-1);

        /// <summary>
        /// Backs Empty: the id and owner are -1, the timestamp and type zero, and the Guid buffer
        /// is left zeroed.
        /// </summary>
        ItemRow(int id)
        {
            this.Id = id;
            this.OwnerId = -1;
            this.Timestamp = 0;
            this.Type = 0;
        }

        public static bool IsEmpty(ref ItemRow item)
        {
            // Only the id is compared, so a row with id -1 counts as empty whatever its other
            // fields hold.
            return item.Id == Empty.Id;
        }

        public static Guid GetGuid(ref ItemRow item)
        {
            // The fixed buffer is pinned to get a pointer for GuidBuilder, since the row may live
            // inside a heap object.
            fixed(byte* pGuid = item.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}

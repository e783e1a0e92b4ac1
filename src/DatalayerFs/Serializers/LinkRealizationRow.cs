/*
 * A 44-byte link realization record with Pack=1 that ties a link id to a source id and a
 * destination id. Besides the private constructor behind Empty, a public one fills every field and
 * copies the guid bytes into the fixed buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct LinkRealizationRow
    {
        internal const short VERSION = 1;

        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public long Timestamp;
        public int LinkId;
        public int SrcId;
        public int DstId;

        /// <summary>
        /// 4 + 16 + 4 + 8 + 4 + 4 + 4 = 44 bytes per link realization record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(long)                        // Timestamp
            + sizeof(int)                         // LinkId
            + sizeof(int)                         // SrcId
            + sizeof(int)                         // DstId
            ;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly LinkRealizationRow Empty = new LinkRealizationRow(-1);

        /// <summary>
        /// Backs Empty: every id is -1, the timestamp is zero and the guid buffer is zeroed.
        /// </summary>
        LinkRealizationRow(int id)
        {
            this.Id = id;
            this.OwnerId = -1;
            this.Timestamp = 0;
            this.LinkId = -1;
            this.SrcId = -1;
            this.DstId = -1;
        }

        public LinkRealizationRow(
            int id, int linkId, int srcId, int dstId,
            int ownerId, long timestamp, byte[] guid)
        {
            this.Id = id;
            this.LinkId = linkId;
            this.SrcId = srcId;
            this.DstId = dstId;
            this.OwnerId = ownerId;
            this.Timestamp = timestamp;

            // The struct's own fixed buffer is pinned so ByteArrayCopier can write through a
            // pointer; the buffer holds 16 bytes.
            fixed (byte* pGuid = this.Guid)
            {
                ByteArrayCopier.Copy(guid, pGuid);
            }
        }

        public static bool IsEmpty(ref LinkRealizationRow linkRealization)
        {
            // Only Id is compared, so the other fields of a row with id -1 are ignored.
            return linkRealization.Id == Empty.Id;
        }

        public static Guid GetGuid(ref LinkRealizationRow linkRealization)
        {
            // Pinned so GuidBuilder can read the 16 bytes through a pointer.
            fixed(byte* pGuid = linkRealization.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}

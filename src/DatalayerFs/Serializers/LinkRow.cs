/*
 * A 44-byte link record with Pack=1 holding ids, guid, timestamp and the offset of the link's name
 * in a names file; LinkWriter creates it and patches its name offset in place.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct LinkRow
    {
        internal const short VERSION = 1;

        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public int AclId;
        public long Timestamp;
        public long NameOffset;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 + 8 = 44 bytes per link record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(int)                         // AclId
            + sizeof(long)                        // Timestamp
            + sizeof(long)                        // NameOffset
            ;

        /// <summary>
        /// Byte 36, where NameOffset starts; UpdateLinkName overwrites only these 8 bytes of a
        /// stored row.
        /// </summary>
        internal const int NameFieldOffset = sizeof(int) // Id
            + 16                                         // Guid
            + sizeof(int)                                // OwnerId
            + sizeof(int)                                // AclId
            + sizeof(long)                               // Timestamp
            ;

        /// <summary>
        /// Id -1 marks the empty row; IsEmpty checks only that id.
        /// </summary>
        internal static readonly LinkRow Empty = new LinkRow(-1);

        public static bool IsEmpty(ref LinkRow link)
        {
            return link.Id == Empty.Id;
        }

        public static Guid GetGuid(ref LinkRow link)
        {
            // Pinned so GuidBuilder can read the 16 bytes through a pointer.
            fixed(byte* pGuid = link.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }

        /// <summary>
        /// Backs Empty: -1 for id, owner, ACL and name offset, a zero timestamp and a zeroed guid.
        /// </summary>
        LinkRow(int id)
        {
            this.Id = id;
            this.OwnerId = -1;
            this.AclId = -1;
            this.Timestamp = 0;
            this.NameOffset = -1;
        }
    }
}

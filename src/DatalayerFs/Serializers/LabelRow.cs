/*
 * A 48-byte label record with Pack=1, so every field sits at a fixed byte position;
 * NameFieldOffset and ChangesetFieldOffset let LabelWriter patch the name pointer or the changeset
 * of a stored row without rewriting the row. NameOffset points into a separate names file.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct LabelRow
    {
        internal const short VERSION = 1;

        /// <summary>
        /// Field order is the on-disk order: moving or resizing a field changes StructSize and both
        /// field offsets below.
        /// </summary>
        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public int AclId;
        public long Timestamp;
        /// <summary>
        /// Position of the label name in the names file, as returned by NameWriter.
        /// </summary>
        public long NameOffset;
        public int ChangesetId;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 + 8 + 4 = 48 bytes per label record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(int)                         // AclId
            + sizeof(long)                        // Timestamp
            + sizeof(long)                        // NameOffset
            + sizeof(int)                         // ChangesetId
            ;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 = 36.
        /// </summary>
        internal const int NameFieldOffset = sizeof(int) // Id
            + 16                                         // Guid
            + sizeof(int)                                // OwnerId
            + sizeof(int)                                // AclId
            + sizeof(long)                               // Timestamp
            ;

        /// <summary>
        /// 36 + 8 = 44; ChangesetId is the last 4 bytes of the record.
        /// </summary>
        internal const int ChangesetFieldOffset = NameFieldOffset + sizeof(long);

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly LabelRow Empty = new LabelRow(-1);

        /// <summary>
        /// Backs Empty: -1 for id, owner, ACL, name offset and changeset, a zero timestamp and a
        /// zeroed guid.
        /// </summary>
        LabelRow(int id)
        {
            this.Id = id;
            this.OwnerId = -1;
            this.AclId = -1;
            this.Timestamp = 0;
            this.NameOffset = -1;
            this.ChangesetId = -1;
        }

        public static bool IsEmpty(ref LabelRow label)
        {
            return label.Id == Empty.Id;
        }

        public static Guid GetGuid(ref LabelRow label)
        {
            // Pinned so GuidBuilder can read the 16 bytes through a pointer.
            fixed(byte* pGuid = label.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}

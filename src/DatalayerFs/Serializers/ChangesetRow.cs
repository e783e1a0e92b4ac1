/*
 * Defines the packed record of a changeset as it lies in the memory-mapped file, along with the
 * byte offsets of the fields that writers patch in place. Pack=1 leaves no padding, so
 * sizeof(ChangesetRow) equals the 53 of StructSize and the offsets follow the field order.
 * Reordering or resizing a field shifts every offset after it. The Empty row, with id -1, is what
 * readers return when nothing matches.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct ChangesetRow
    {
        internal const short VERSION = 1;

        /// <summary>
        /// The object id. FixedRowFile reads this first int to tell live rows from deleted ones, so
        /// a negative value hides the row from every scan.
        /// </summary>
        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public int AclId;
        public long TimeStamp;
        public int BranchId;
        public int ParentId;
        public int ChangesetId;
        public int RootRevId;
        public bool IsComplete;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 + 4 + 4 + 4 + 4 + 1 = 53 bytes per changeset record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(int)                         // AclId
            + sizeof(long)                        // TimeStamp
            + sizeof(int)                         // BranchId
            + sizeof(int)                         // ParentId
            + sizeof(int)                         // ChangesetId
            + sizeof(int)                         // RootRevId
            + sizeof(bool)                        // IsComplete
            ;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 = 36.
        /// </summary>
        internal const int BranchFieldOffset = sizeof(int) // Id
            + 16                                           // Guid
            + sizeof(int)                                  // OwnerId
            + sizeof(int)                                  // AclId
            + sizeof(long)                                 // TimeStamp
            ;

        /// <summary>
        /// 36 + 4 = 40.
        /// </summary>
        internal const int ParentFieldOffset = BranchFieldOffset + sizeof(int);

        /// <summary>
        /// 40 + 4 = 44.
        /// </summary>
        internal const int ChangesetFieldOffset = ParentFieldOffset + sizeof(int);

        /// <summary>
        /// 44 + 4 = 48.
        /// </summary>
        internal const int RootRevFieldOffset = ChangesetFieldOffset + sizeof(int);

        /// <summary>
        /// 48 + 4 = 52; IsComplete is the last byte of the record.
        /// </summary>
        internal const int IsCompleteFieldOffset = RootRevFieldOffset + sizeof(int);

        /// <summary>
        /// The Guid follows the 4-byte Id.
        /// </summary>
        internal const int GuidFieldOffset = sizeof(int);

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly ChangesetRow Empty = new ChangesetRow(-1);

        /// <summary>
        /// It is private, so only Empty is built with it; each id-like field gets -1 and the
        /// timestamp gets 0.
        /// </summary>
        ChangesetRow(int id)
        {
            this.Id = id;
            this.OwnerId = -1;
            this.AclId = -1;
            this.TimeStamp = 0;
            this.BranchId = -1;
            this.ParentId = -1;
            this.ChangesetId = -1;
            this.RootRevId = -1;
            this.IsComplete = false;
        }

        public static bool IsEmpty(ref ChangesetRow changeset)
        {
            // Only the id is compared, so any row with id -1 counts as empty, whatever its other
            // fields hold.
            return changeset.Id == Empty.Id;
        }

        public static Guid GetGuid(ref ChangesetRow changeset)
        {
            // The row is passed by ref so its fixed buffer can be pinned where it lies while
            // GuidBuilder reads its 16 bytes.
            fixed(byte* pGuid = changeset.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}

/*
 * Defines the fixed 52-byte packed branch record that BranchReader reads straight out of a
 * memory-mapped file. Besides the id, guid, owner, ACL and timestamp fields, it holds a name
 * offset into a names file, the parent branch id and a changeset id. TimestampOffset,
 * NameFieldOffset and ChangesetFieldOffset give the byte positions of single fields within a row
 * for in-place updates. Empty carries -1 in its id and reference fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct BranchRow
    {
        internal const short VERSION = 1;

        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public int AclId;
        public long Timestamp;
        public long NameOffset;
        public int ParentId;
        public int ChangesetId;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 + 8 + 4 + 4 = 52 bytes, the stride BranchReader uses between rows.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // OwnerId
            + sizeof(int)                         // AclId
            + sizeof(long)                        // Timestamp
            + sizeof(long)                        // NameOffset
            + sizeof(int)                         // ParentId
            + sizeof(int)                         // ChangesetId
            ;

        /// <summary>
        /// 28 bytes in, the same position that Timestamp has in attribute and attribute realization
        /// rows.
        /// </summary>
        internal const int TimestampOffset = sizeof(int) // Id
            + 16                                         // Guid
            + sizeof(int)                                // OwnerId
            + sizeof(int)                                // AclId
            ;

        internal const int NameFieldOffset = sizeof(int) // Id
            + 16                                         // Guid
            + sizeof(int)                                // OwnerId
            + sizeof(int)                                // AclId
            + sizeof(long)                               // Timestamp
            ;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 8 + 8 + 4 = 48, so ChangesetId takes the last 4 bytes of the row.
        /// </summary>
        internal const int ChangesetFieldOffset = sizeof(int) // Id
            + 16                                              // Guid
            + sizeof(int)                                     // OwnerId
            + sizeof(int)                                     // AclId
            + sizeof(long)                                    // Timestamp
            + sizeof(long)                                    // NameOffset
            + sizeof(int)                                     // ParentId
            ;

        internal static readonly BranchRow Empty = new BranchRow(-1);

        BranchRow(int id)
        {
            this.Id = id;
            this.NameOffset = -1;
            this.ParentId = -1;
            this.ChangesetId = -1;
            this.AclId = -1;
            this.OwnerId = -1;
            this.Timestamp = 0;
        }

        public static bool IsEmpty(ref BranchRow branch)
        {
            // Only Id is compared, so a row is empty when its Id equals -1.
            return branch.Id == BranchRow.Empty.Id;
        }

        public static Guid GetGuid(ref BranchRow branch)
        {
            fixed(byte* pGuid = branch.Guid)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}

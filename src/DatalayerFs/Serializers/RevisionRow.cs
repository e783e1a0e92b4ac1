using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One revision of revisions.dat. The rows are found through the revisions index
    /// (IdOffsetIndexRow), so their size is free.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct RevisionRow
    {
        internal const short VERSION = 1;

        public int Id;
        public Buffer16 Guid;
        public int ItemId;
        public int ParentId;
        public int ChangesetId;
        public byte Type;
        public long Size;
        public Buffer16 Hash;

        /// <summary>
        /// 4 + 16 + 4 + 4 + 4 + 1 + 8 + 16 = 57 bytes per revision record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(int)                         // ItemId
            + sizeof(int)                         // ParentId
            + sizeof(int)                         // ChangesetId
            + sizeof(byte)                        // Type
            + sizeof(long)                        // Size
            + 16                                  // Hash
            ;

        /// <summary>
        /// 4 + 16 + 4 = 24.
        /// </summary>
        internal const int ParentFieldOffset = sizeof(int) // Id
            + 16                                           // Guid
            + sizeof(int)                                  // ItemId
            ;

        /// <summary>
        /// 24 + 4 = 28.
        /// </summary>
        internal const int ChangesetFieldOffset = ParentFieldOffset + sizeof(int);

        /// <summary>
        /// 28 + 4 = 32.
        /// </summary>
        internal const int TypeFieldOffset = ChangesetFieldOffset + sizeof(int);

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly RevisionRow Empty = new RevisionRow(-1);

        RevisionRow(int id)
        {
            this.Id = id;
            this.ItemId = -1;
            this.ParentId = -1;
            this.ChangesetId = -1;
            this.Type = 0;
            this.Size = 0;
        }

        public static bool IsEmpty(ref RevisionRow revision)
        {
            return revision.Id == Empty.Id;
        }

        public static Guid GetGuid(ref RevisionRow revision)
        {
            fixed(byte* pGuid = &revision.Guid.FixedElementField)
            {
                return GuidBuilder.Build(pGuid);
            }
        }
    }
}

using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Tree
{
    /// <summary>
    /// One child of a directory revision in the child items file. A block of children is the
    /// int count (CommonFormatSizes.TreeHeaderSize) followed by that many rows. For an xlink the
    /// RevisionId holds the offset of the xlink in the xlinks file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct ChildItemRow
    {
        internal const short VERSION = 1;

        public int RevisionId;
        public uint NameOffset;
        public byte Type;
        public int ItemFSProtection;

        /// <summary>
        /// 4 + 4 + 1 + 4 = 13 bytes per child.
        /// </summary>
        public const int StructSize = sizeof(int) // RevisionId
            + sizeof(uint)                        // NameOffset
            + sizeof(byte)                        // Type
            + sizeof(int)                         // ItemFSProtection
            ;
    }

    /// <summary>
    /// The child items file holds blocks of several sizes.
    /// </summary>
    public static class ChildItemDataRow
    {
        /// <summary>
        /// -1 tells the integrity check that rows have no fixed size.
        /// </summary>
        public const int VariableStructSize = -1;
    }
}

/*
 * Has no StructLayout or StructSize because its two path strings and its guid array have no fixed
 * size in the row; MoveRealizationReader reads its fields one by one.
 */
namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One move of an item between directory revisions (a LockedStorageFile row).
    /// </summary>
    public struct MoveRealizationRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int OwnerId;
        public int ItemId;
        public int SrcRevId;
        public int DstRevId;
        public string SrcPath;
        public string DstPath;
        public long Timestamp;
        /// <summary>
        /// Sixteen bytes when read by MoveRealizationReader.
        /// </summary>
        public byte[] Guid;

        /// <summary>
        /// Empty uses -1 for every id, empty paths, a zero timestamp and a zeroed 16-byte guid.
        /// </summary>
        internal static readonly MoveRealizationRow Empty = new MoveRealizationRow(
            -1, -1, -1, -1, -1, string.Empty, string.Empty, 0, new byte[16]);

        public MoveRealizationRow(
            int id, int ownerId, int itemId, int srcRevId, int dstRevId,
            string srcPath, string dstPath, long timestamp, byte[] guid)
        {
            Id = id;
            OwnerId = ownerId;
            ItemId = itemId;
            SrcRevId = srcRevId;
            DstRevId = dstRevId;
            SrcPath = srcPath;
            DstPath = dstPath;
            Timestamp = timestamp;
            Guid = guid;
        }

        public static bool IsEmpty(ref MoveRealizationRow moveRealization)
        {
            // Only Id is compared with Empty's -1.
            return moveRealization.Id == Empty.Id;
        }
    }
}

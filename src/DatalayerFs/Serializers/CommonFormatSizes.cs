namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Sizes of headers, rows and fields that the cleaners and loaders walk by byte offsets.
    /// They follow the row structs of this folder.
    /// </summary>
    public static class CommonFormatSizes
    {
        public const int BaseHeaderStructSize = FileHeader.StructSize;

        public const int IdOffsetIndexStructSize = IdOffsetIndexRow.StructSize;
        public const int IdOffsetIndexRowIdLength = sizeof(int);

        public const int ReplicationLogRowStructSize = ReplicationLogRow.StructSize;

        public const int ReviewStructSize = ReviewRow.StructSize;
        public const int ReviewUserStructSize = ReviewUserRow.StructSize;
        public const int ReviewCommentStructSize = ReviewCommentRow.StructSize;

        /// <summary>
        /// The fields of a ReviewRow before its TitleOffset: Id, Guid, OwnerId (author),
        /// Timestamp (date) and ModifiedTimestamp (time); 4 + 16 + 4 + 8 + 8 = 40. The local
        /// server id, revision and status take no room in front of it.
        /// </summary>
        public const int ReviewRowLocalServerIdLength = 0;
        public const int ReviewRowGuidLength = 16;
        public const int ReviewRowIdLength = sizeof(int);
        public const int ReviewRowRevisionLength = 0;
        public const int ReviewRowStatusLength = 0;
        public const int ReviewRowAuthorLength = sizeof(int);
        public const int ReviewRowDateLength = sizeof(long);
        public const int ReviewRowTimeLength = sizeof(long);

        /// <summary>
        /// The fields of a ReviewCommentRow before its LocationSpecOffset: Id, Guid, OwnerId and
        /// Timestamp; 4 + 16 + 4 + 8 = 32. The owner takes the slot named for the review id and
        /// the timestamp the one named for the revision id.
        /// </summary>
        public const int ReviewCommentRowLocalServerIdLength = 0;
        public const int ReviewCommentRowGuidLength = 16;
        public const int ReviewCommentRowIdLength = sizeof(int);
        public const int ReviewCommentRowReviewIdLength = sizeof(int);
        public const int ReviewCommentRowRevisionIdLength = sizeof(long);

        /// <summary>
        /// A block of children in the child items file starts with the int count of children.
        /// </summary>
        public const int TreeHeaderSize = sizeof(int);
        public const int ChildItemStructSize = Tree.ChildItemRow.StructSize;
    }
}

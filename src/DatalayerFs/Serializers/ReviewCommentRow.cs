/*
 * Lays out a review comment as a packed, fixed-size struct copied straight to and from a
 * memory-mapped file. It has a constructor taking managed values, an Id -1 empty row, and a helper
 * that rebuilds a Guid from the inline bytes. With Pack=1 the last field starts at byte 57, which
 * ReviewCommentWriter relies on when it patches AppliedInChangesetId in place.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The version 2 review comment row (see
    /// Upgrades/UpgradeCodeReviewCommentFromVersion1ToVersion2): 4+16+4+8+8+4+4+4+4+1+4 = 61 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ReviewCommentRow
    {
        internal const short VERSION = 2;

        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public long Timestamp;
        public long LocationSpecOffset;
        public int ReviewId;
        public int RevisionId;
        public int ChangesetId;
        public int ParentCommentId;
        public byte Type;
        public int AppliedInChangesetId;

        /// <summary>
        /// This is a literal, so adding or resizing a field means updating it by hand.
        /// </summary>
        public const int StructSize = 61;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly ReviewCommentRow Empty = new ReviewCommentRow(
            -1, new byte[16], -1, 0, -1, -1, -1, -1, -1, 0, -1);

        public ReviewCommentRow(
            int id,
            byte[] guid,
            int ownerId,
            long timestamp,
            long locationSpecOffset,
            int reviewId,
            int revisionId,
            int changesetId,
            int parentCommentId,
            byte type,
            int appliedInChangesetId)
        {
            Id = id;
            OwnerId = ownerId;
            Timestamp = timestamp;
            LocationSpecOffset = locationSpecOffset;
            ReviewId = reviewId;
            RevisionId = revisionId;
            ChangesetId = changesetId;
            ParentCommentId = parentCommentId;
            Type = type;
            AppliedInChangesetId = appliedInChangesetId;

            // The fixed buffer has to be pinned to get a pointer before the guid bytes are copied
            // into it.
            fixed (byte* g = Guid)
            {
                ByteArrayCopier.Copy(guid, g);
            }
        }

        public static bool IsEmpty(ref ReviewCommentRow comment)
        {
            return comment.Id == Empty.Id;
        }

        public static Guid GetGuid(ref ReviewCommentRow comment)
        {
            // The 16 inline bytes are pinned and passed to GuidBuilder.Build to produce the Guid.
            fixed (byte* g = comment.Guid)
            {
                return GuidBuilder.Build(g);
            }
        }
    }
}

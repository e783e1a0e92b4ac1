/*
 * Lays out a review as a packed, fixed-size struct copied straight to and from a memory-mapped
 * file. It has a constructor taking managed values, an Id -1 empty row, and a helper that rebuilds
 * the Guid from the inline bytes. The guid lives in a Buffer16 field, whose bytes are reached
 * through FixedElementField.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The version 2 review row (see Upgrades/UpgradeCodeReviewFromVersion1ToVersion2):
    /// 4+16+4+8+8+8+4+1+1+1+1 = 56 bytes. The assignees live in the review users file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ReviewRow
    {
        internal const short VERSION = 2;

        public int Id;
        public Buffer16 Guid;
        public int OwnerId;
        public long Timestamp;
        public long ModifiedTimestamp;
        public long TitleOffset;
        public int TargetId;
        public byte Status;
        public byte TargetType;
        public bool LockedReviewers;
        public bool LockedDevelopers;

        /// <summary>
        /// This is a literal, so it must be changed by hand if a field is added or resized. Pack=1
        /// is what makes the field sizes add up to it.
        /// </summary>
        public const int StructSize = 56;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly ReviewRow Empty = new ReviewRow(
            -1, new byte[16], -1, 0, 0, -1, -1, 0, 0, false, false);

        public ReviewRow(
            int id,
            byte[] guid,
            int ownerId,
            long timestamp,
            long modifiedTimestamp,
            long titleOffset,
            int targetId,
            byte status,
            byte targetType,
            bool lockedReviewers,
            bool lockedDevelopers)
        {
            Id = id;
            OwnerId = ownerId;
            Timestamp = timestamp;
            ModifiedTimestamp = modifiedTimestamp;
            TitleOffset = titleOffset;
            TargetId = targetId;
            Status = status;
            TargetType = targetType;
            LockedReviewers = lockedReviewers;
            LockedDevelopers = lockedDevelopers;

            // The guid bytes are copied through a pinned pointer to the first byte of the buffer.
            fixed (byte* g = &Guid.FixedElementField)
            {
                ByteArrayCopier.Copy(guid, g);
            }
        }

        public static bool IsEmpty(ref ReviewRow review)
        {
            return review.Id == Empty.Id;
        }

        public static Guid GetGuid(ref ReviewRow review)
        {
            // This uses the same pinning as the constructor, here to read the 16 bytes back.
            fixed (byte* g = &review.Guid.FixedElementField)
            {
                return GuidBuilder.Build(g);
            }
        }
    }
}

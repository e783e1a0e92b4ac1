/*
 * Defines the fixed 10-byte row that links a user to a review, with its user kind and status as
 * single bytes. Pack = 1 keeps the fields back to back, so the in-memory size matches StructSize,
 * and a row with ReviewId -1 stands for no row.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One user of a review: 4+4+1+1 = 10 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReviewUserRow
    {
        public enum UserType : byte
        {
            Reviewer = 0,
            Developer,
            Guest
        }

        internal const short VERSION = 1;

        public const int StructSize = 10;

        public int ReviewId;
        public int UserId;
        public byte Type;
        public byte Status;

        /// <summary>
        /// ReviewId -1 marks the empty row.
        /// </summary>
        internal static readonly ReviewUserRow Empty = new ReviewUserRow(-1, -1, 0, 0);

        public ReviewUserRow(int reviewId, int userId, byte type, byte status)
        {
            ReviewId = reviewId;
            UserId = userId;
            Type = type;
            Status = status;
        }

        public static bool IsEmpty(ref ReviewUserRow reviewUser)
        {
            // Only ReviewId is compared, so a row with ReviewId -1 counts as empty whatever its
            // other fields hold.
            return reviewUser.ReviewId == Empty.ReviewId;
        }
    }
}

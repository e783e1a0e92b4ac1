using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The progress of one review user: 4+4+4 = 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReviewProgressRow
    {
        public const int StructSize = 12;

        public int ReviewId;
        public int UserId;
        public int ChangesetId;
    }

    /// <summary>
    /// One reviewed revision of a review user: 4+4+4 = 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReviewProgressDetailRow
    {
        public const int StructSize = 12;

        public int ReviewId;
        public int UserId;
        public int RevisionId;
    }
}

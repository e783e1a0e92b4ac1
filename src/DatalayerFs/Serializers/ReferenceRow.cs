using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// An object that the replicated data referred to before it arrived: its id and guid, and
    /// whether the reference was already fixed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct ReferenceRow
    {
        internal const short VERSION = 1;

        public int Id;
        public fixed byte Guid[16];
        public bool IsFixed;

        /// <summary>
        /// 4 + 16 + 1 = 21 bytes per reference record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + 16                                  // Guid
            + sizeof(bool)                        // IsFixed
            ;

        /// <summary>
        /// 4 + 16 = 20.
        /// </summary>
        internal const int IsFixedFieldOffset = sizeof(int) // Id
            + 16                                            // Guid
            ;
    }
}

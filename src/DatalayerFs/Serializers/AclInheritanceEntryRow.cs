using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct AclInheritanceEntryRow
    {
        internal const short VERSION = 1;

        public int AclId;
        public int InheritedId;
        public int EntryId;

        /// <summary>
        /// 4 + 4 + 4 = 12 bytes per inheritance record.
        /// </summary>
        public const int StructSize = sizeof(int) // AclId
            + sizeof(int)                         // InheritedId
            + sizeof(int)                         // EntryId
            ;
    }
}

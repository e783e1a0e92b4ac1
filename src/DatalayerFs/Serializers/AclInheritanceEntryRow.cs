/*
 * 12-byte record that links an inheritance entry of an ACL to the ACL it inherits from. Pack=1
 * with sequential layout leaves no padding, so StructSize equals the size on disk.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct AclInheritanceEntryRow
    {
        internal const short VERSION = 1;

        public int EntryId;
        public int AclId;
        public int InheritedId;

        /// <summary>
        /// 4 + 4 + 4 = 12 bytes per inheritance record.
        /// </summary>
        public const int StructSize = sizeof(int) // EntryId
            + sizeof(int)                         // AclId
            + sizeof(int)                         // InheritedId
            ;
    }
}

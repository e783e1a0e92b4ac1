/*
 * Fixed 28-byte record for one ACL entry: the entry id, the ACL id, the seid the entry applies to,
 * and four permission masks. Sequential layout with Pack=1 keeps the fields in declaration order
 * with no padding, so StructSize matches the bytes on disk.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct AclEntryRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int AclId;
        public int SeidId;
        public int Granted;
        public int Denied;
        public int OverrideGranted;
        public int OverrideDenied;

        /// <summary>
        /// 7 * 4 = 28 bytes per ACL entry record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + sizeof(int)                         // AclId
            + sizeof(int)                         // SeidId
            + sizeof(int)                         // Granted
            + sizeof(int)                         // Denied
            + sizeof(int)                         // OverrideGranted
            + sizeof(int)                         // OverrideDenied
            ;
    }
}

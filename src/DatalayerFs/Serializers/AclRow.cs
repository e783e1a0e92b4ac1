/*
 * Fixed 8-byte ACL record holding the ACL id and its creator's id, packed with no padding so
 * StructSize matches the stored bytes.
 */
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct AclRow
    {
        internal const short VERSION = 1;

        public int Id;
        public int CreatorId;

        /// <summary>
        /// 4 + 4 = 8 bytes per ACL record.
        /// </summary>
        public const int StructSize = sizeof(int) // Id
            + sizeof(int)                         // CreatorId
            ;
    }
}

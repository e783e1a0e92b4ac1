using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The leading fields shared by the rows of the objects that carry an ACL (branches, labels,
    /// attributes, links...): it is read over those rows, each file with its own row size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public unsafe struct AclObjectRow
    {
        public int Id;
        public fixed byte Guid[16];
        public int OwnerId;
        public int AclId;

        /// <summary>
        /// 4 + 16 = 20.
        /// </summary>
        internal const int OwnerFieldOffset = sizeof(int) // Id
            + 16                                          // Guid
            ;

        /// <summary>
        /// Id -1 marks the empty row.
        /// </summary>
        internal static readonly AclObjectRow Empty = new AclObjectRow(-1);

        AclObjectRow(int id)
        {
            this.Id = id;
            this.OwnerId = -1;
            this.AclId = -1;
        }

        public static bool IsEmpty(ref AclObjectRow aclObject)
        {
            return aclObject.Id == Empty.Id;
        }
    }
}

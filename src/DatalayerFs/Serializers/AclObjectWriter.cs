/*
 * Rewrites the owner id or the ACL id in place, in an object row whose offset was found earlier.
 */
namespace DatalayerFs.Serializers
{
    public static class AclObjectWriter
    {
        internal static void UpdateObjectAcl(long rowOffset, int aclId, IMemoryMappedStorageFile file)
        {
            // The ACL id follows the 4-byte owner id, so it sits 20 + 4 = 24 bytes into the row.
            FixedRowFile<AclObjectRow>.UpdateField(
                rowOffset, AclObjectRow.OwnerFieldOffset + sizeof(int), aclId, file);
        }

        internal static void UpdateObjectOwner(long rowOffset, int ownerId, IMemoryMappedStorageFile file)
        {
            FixedRowFile<AclObjectRow>.UpdateField(
                rowOffset, AclObjectRow.OwnerFieldOffset, ownerId, file);
        }
    }
}

/*
 * Appends ACL rows, and rewrites the creator of an ACL in place.
 */
namespace DatalayerFs.Serializers
{
    public static class AclWriter
    {
        public static void Write(ref AclRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<AclRow>.Write(ref row, file);
        }

        internal static void UpdateCreator(int aclId, int creatorId, IMemoryMappedStorageFile file)
        {
            // The creator id follows the 4-byte Id, so its field offset is sizeof(int).
            FixedRowFile<AclRow>.UpdateField(
                new FindConditions.FindByAclId(aclId), sizeof(int), creatorId, file);
        }
    }
}

using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class AclReader
    {
        internal static List<AclRow> Read(IFindCondition<AclRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AclRow>.Read(condition, file);
        }

        /// <summary>
        /// Returns the first matching row, or a row with id -1.
        /// </summary>
        public static AclRow ReadFirst(IFindCondition<AclRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AclRow>.ReadFirst(condition, file, new AclRow { Id = -1, CreatorId = -1 });
        }
    }
}

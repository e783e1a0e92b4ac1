/*
 * Reads ACL entry rows from their fixed-size row file, either the matching rows or their offsets,
 * both through FixedRowFile.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class AclEntryReader
    {
        internal static List<AclEntryRow> Read(IFindCondition<AclEntryRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AclEntryRow>.Read(condition, file);
        }

        internal static List<long> ReadOffsets(IFindCondition<AclEntryRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AclEntryRow>.FindOffsets(condition, file);
        }
    }
}

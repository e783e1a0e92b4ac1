/*
 * Reads ACL inheritance rows from their fixed-size row file, either the matching rows themselves
 * or their offsets, both through FixedRowFile.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class AclInheritanceEntryReader
    {
        internal static List<AclInheritanceEntryRow> Read(
            IFindCondition<AclInheritanceEntryRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AclInheritanceEntryRow>.Read(condition, file);
        }

        internal static List<long> ReadOffsets(
            IFindCondition<AclInheritanceEntryRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AclInheritanceEntryRow>.FindOffsets(condition, file);
        }
    }
}

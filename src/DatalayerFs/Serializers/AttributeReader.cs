/*
 * Reads attribute rows through FixedRowFile: every row, the rows that match a condition, the first
 * match, or the offset of the first match.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class AttributeReader
    {
        public static List<AttributeRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // ReadAll is Read with a null condition.
            return Read(null, file);
        }

        internal static List<AttributeRow> Read(IFindCondition<AttributeRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AttributeRow>.Read(condition, file);
        }

        public static AttributeRow ReadFirst(IFindCondition<AttributeRow> condition, IMemoryMappedStorageFile file)
        {
            // AttributeRow.Empty is the row handed back when nothing matches, as with the other
            // readers.
            return FixedRowFile<AttributeRow>.ReadFirst(condition, file, AttributeRow.Empty);
        }

        internal static long FindAttributeOffset(IFindCondition<AttributeRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AttributeRow>.FindOffset(condition, file);
        }
    }
}

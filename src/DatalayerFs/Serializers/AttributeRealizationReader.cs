/*
 * Reads attribute realization rows through FixedRowFile: every row, the rows that match a
 * condition, the first match, and the offset of either the first match or of every match.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class AttributeRealizationReader
    {
        public static List<AttributeRealizationRow> ReadAll(IMemoryMappedStorageFile file)
        {
            // ReadAll is Read with a null condition.
            return Read(null, file);
        }

        internal static List<AttributeRealizationRow> Read(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AttributeRealizationRow>.Read(condition, file);
        }

        public static AttributeRealizationRow ReadFirst(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            // AttributeRealizationRow.Empty is the row handed back when no row matches.
            return FixedRowFile<AttributeRealizationRow>.ReadFirst(
                condition, file, AttributeRealizationRow.Empty);
        }

        internal static long FindFirstAttributeRealizationOffset(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AttributeRealizationRow>.FindOffset(condition, file);
        }

        /// <summary>
        /// Collects the offset of every matching row, where FindFirstAttributeRealizationOffset
        /// gives only one.
        /// </summary>
        internal static List<long> FindAttributeRealizationOffsets(
            IFindCondition<AttributeRealizationRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<AttributeRealizationRow>.FindOffsets(condition, file);
        }
    }
}

/*
 * Reads item rows through FixedRowFile: ReadAll passes a null condition to ask for every row, and
 * ReadFirst hands in ItemRow.Empty, whose id -1 IsEmpty checks for.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ItemReader
    {
        public static List<ItemRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<ItemRow> Read(IFindCondition<ItemRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ItemRow>.Read(condition, file);
        }

        public static ItemRow ReadFirst(IFindCondition<ItemRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ItemRow>.ReadFirst(condition, file, ItemRow.Empty);
        }
    }
}

/*
 * Reads label rows through FixedRowFile: ReadAll passes a null condition to ask for every row, and
 * ReadFirst hands in LabelRow.Empty, whose id -1 IsEmpty checks for.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class LabelReader
    {
        public static List<LabelRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<LabelRow> Read(IFindCondition<LabelRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LabelRow>.Read(condition, file);
        }

        public static LabelRow ReadFirst(IFindCondition<LabelRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LabelRow>.ReadFirst(condition, file, LabelRow.Empty);
        }
    }
}

/*
 * Reads link rows through FixedRowFile: ReadAll passes a null condition to ask for every row, and
 * ReadFirst hands in LinkRow.Empty, whose id -1 IsEmpty checks for.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class LinkReader
    {
        public static List<LinkRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<LinkRow> Read(IFindCondition<LinkRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LinkRow>.Read(condition, file);
        }

        public static LinkRow ReadFirst(IFindCondition<LinkRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<LinkRow>.ReadFirst(condition, file, LinkRow.Empty);
        }
    }
}

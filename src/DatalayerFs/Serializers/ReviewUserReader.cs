/*
 * Reads review user rows from a memory-mapped file of fixed-size records through FixedRowFile. It
 * returns every row, the rows meeting a condition, or the first match, with ReviewUserRow.Empty as
 * the result when none matches.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReviewUserReader
    {
        public static List<ReviewUserRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<ReviewUserRow> Read(IFindCondition<ReviewUserRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReviewUserRow>.Read(condition, file);
        }

        public static ReviewUserRow ReadFirst(IFindCondition<ReviewUserRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReviewUserRow>.ReadFirst(condition, file, ReviewUserRow.Empty);
        }
    }
}

/*
 * Reads revision-merge rows from a memory-mapped fixed-row file, returning either the rows
 * themselves or their offsets. The actual scanning and condition matching are done by
 * FixedRowFile.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class RevisionMergeReader
    {
        public static List<RevisionMergeRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static List<RevisionMergeRow> Read(
            IFindCondition<RevisionMergeRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<RevisionMergeRow>.Read(condition, file);
        }

        internal static List<long> ReadOffsets(
            IFindCondition<RevisionMergeRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<RevisionMergeRow>.FindOffsets(condition, file);
        }
    }
}

using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the id and offset indexes (revisions, child items, replication log mappings).
    /// </summary>
    public static class IdOffsetIndexReader
    {
        /// <summary>
        /// The offsets of the index rows with those ids.
        /// </summary>
        internal static List<long> FindIdOffsetEntryOffsets(HashSet<int> ids, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<IdOffsetIndexRow>.FindOffsets(new FindByIds(ids), file);
        }

        /// <summary>
        /// One row per id, in the same order; an id not in the index gives an empty row. A later
        /// row for the same id wins.
        /// </summary>
        internal static IdOffsetIndexRow[] ReadIndexes(List<int> ids, IMemoryMappedStorageFile file)
        {
            Dictionary<int, IdOffsetIndexRow> found = new Dictionary<int, IdOffsetIndexRow>();
            foreach (IdOffsetIndexRow row in FixedRowFile<IdOffsetIndexRow>.Read(
                new FindByIds(new HashSet<int>(ids)), file))
                found[row.Id] = row;

            IdOffsetIndexRow[] result = new IdOffsetIndexRow[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                IdOffsetIndexRow row;
                result[i] = found.TryGetValue(ids[i], out row) ? row : IdOffsetIndexRow.Empty;
            }

            return result;
        }

        /// <summary>
        /// The ids of the index rows that point to those offsets.
        /// </summary>
        internal static HashSet<int> FindIdsForOffsets(HashSet<long> offsets, IMemoryMappedStorageFile file)
        {
            HashSet<int> result = new HashSet<int>();
            foreach (IdOffsetIndexRow row in FixedRowFile<IdOffsetIndexRow>.Read(null, file))
            {
                if (offsets.Contains(row.Offset))
                    result.Add(row.Id);
            }

            return result;
        }

        class FindByIds : IFindCondition<IdOffsetIndexRow>
        {
            internal FindByIds(HashSet<int> ids)
            {
                mIds = ids;
            }

            bool IFindCondition<IdOffsetIndexRow>.Matches(ref IdOffsetIndexRow current)
            {
                return mIds.Contains(current.Id);
            }

            readonly HashSet<int> mIds;
        }
    }
}

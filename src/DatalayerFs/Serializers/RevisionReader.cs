using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads revisions.dat, scanned or through the offsets of revisions.idx.
    /// </summary>
    public static class RevisionReader
    {
        internal static List<RevisionRow> Read(IFindCondition<RevisionRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<RevisionRow>.Read(condition, file);
        }

        public static RevisionRow ReadFirst(IFindCondition<RevisionRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<RevisionRow>.ReadFirst(condition, file, RevisionRow.Empty);
        }

        /// <summary>
        /// Reads the row at an offset taken from the revisions index.
        /// </summary>
        internal static RevisionRow ReadFromIndex(long offset, IMemoryMappedStorageFile file)
        {
            if (offset < 0)
                return RevisionRow.Empty;

            return FixedRowFile<RevisionRow>.ReadAt(offset, file);
        }

        /// <summary>
        /// One row per offset, in the same order; an offset of -1 gives an empty row.
        /// </summary>
        internal static unsafe RevisionRow[] ReadFromIndexes(IList<long> offsets, IMemoryMappedStorageFile file)
        {
            RevisionRow[] result = new RevisionRow[offsets.Count];

            long fileSize;
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                for (int i = 0; i < offsets.Count; i++)
                {
                    long offset = offsets[i];
                    result[i] = (offset < 0 || offset + RevisionRow.StructSize > fileSize) ?
                        RevisionRow.Empty :
                        *(RevisionRow*)(ptrFile + offset);
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }

        /// <summary>
        /// The offsets of the index rows (in revisions.idx) of the revisions.
        /// </summary>
        internal static List<long> ReadIndexOffsets(HashSet<int> revIds, IMemoryMappedStorageFile indexFile)
        {
            return IdOffsetIndexReader.FindIdOffsetEntryOffsets(revIds, indexFile);
        }

        /// <summary>
        /// The offsets of the revision rows (in revisions.dat), found by scanning.
        /// </summary>
        internal static List<long> ReadRevisionOffsetsByObjectId(HashSet<int> revIds, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<RevisionRow>.FindOffsets(
                new FindConditions.FindByRevisionIds(revIds), file);
        }
    }
}

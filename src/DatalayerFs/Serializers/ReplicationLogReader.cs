/*
 * Reads replication log rows from a memory-mapped file of fixed-size records. Rows can be found by
 * a condition through FixedRowFile, or read directly at offsets held in id-offset index rows.
 * WriteReplicationLogMappings stores a log row offset beside each object id, and ReadFromOffsets
 * turns such index rows back into log rows without scanning the file.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReplicationLogReader
    {
        internal static List<ReplicationLogRow> Read(
            IFindCondition<ReplicationLogRow> condition, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReplicationLogRow>.Read(condition, file);
        }

        /// <summary>
        /// One row per index, in the same order; an index without offset gives an empty row.
        /// </summary>
        internal static unsafe List<ReplicationLogRow> ReadFromOffsets(
            IdOffsetIndexRow[] indexes, IMemoryMappedStorageFile file)
        {
            List<ReplicationLogRow> result = new List<ReplicationLogRow>(indexes.Length);

            long fileSize;
            // The pointer covers the whole mapped file, and fileSize bounds every read below.
            byte* ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                foreach (IdOffsetIndexRow index in indexes)
                {
                    // An offset is used only if a whole 21-byte row fits. With fileSize 100,
                    // offset 79 reads bytes 79 to 99, while offset 80 would end at 101 and gives
                    // Empty.
                    result.Add((index.Offset < 0 || index.Offset + ReplicationLogRow.StructSize > fileSize) ?
                        ReplicationLogRow.Empty :
                        *(ReplicationLogRow*)(ptrFile + index.Offset));
                }
            }
            finally
            {
                file.ReleaseReadPointer();
            }

            return result;
        }

        /// <summary>
        /// Returns the offset of the replication log row, or -1.
        /// </summary>
        internal static long FindReplicationLogOffset(int replicationLogId, IMemoryMappedStorageFile file)
        {
            return FixedRowFile<ReplicationLogRow>.FindOffset(new FindById(replicationLogId), file);
        }

        internal static HashSet<long> FindReplicationsLogOffsets(
            IFindCondition<ReplicationLogRow> condition, IMemoryMappedStorageFile file)
        {
            // The set drops duplicate offsets and does not keep their order.
            return new HashSet<long>(FixedRowFile<ReplicationLogRow>.FindOffsets(condition, file));
        }

        class FindById : IFindCondition<ReplicationLogRow>
        {
            internal FindById(int id)
            {
                mId = id;
            }

            bool IFindCondition<ReplicationLogRow>.Matches(ref ReplicationLogRow current)
            {
                return current.Id == mId;
            }

            readonly int mId;
        }
    }
}

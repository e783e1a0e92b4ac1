/*
 * Stores replication log rows in a memory-mapped file of fixed-size records. In a second file it
 * stores id-offset index rows that point at those log rows.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class ReplicationLogWriter
    {
        public static void Write(ref ReplicationLogRow row, IMemoryMappedStorageFile file)
        {
            FixedRowFile<ReplicationLogRow>.Write(ref row, file);
        }

        /// <summary>
        /// Maps each object to the replication log row (its offset) that brought it.
        /// </summary>
        internal static void WriteReplicationLogMappings(
            List<int> objIds, long replicationLogOffset, IMemoryMappedStorageFile mappingsFile)
        {
            List<IdOffsetIndexRow> rows = new List<IdOffsetIndexRow>(objIds.Count);
            // Every id gets the same offset, so ids 7 and 9 with offset 120 give rows (7,120) and
            // (9,120). Duplicate ids are not merged.
            foreach (int objId in objIds)
                rows.Add(new IdOffsetIndexRow(objId, replicationLogOffset));

            FixedRowFile<IdOffsetIndexRow>.Write(rows, mappingsFile);
        }
    }
}

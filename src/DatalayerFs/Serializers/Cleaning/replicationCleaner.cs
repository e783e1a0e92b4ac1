/*
 * Copies a repository's replication data from source storage files into destination files, keeping
 * only rows that the ReferencedObjectsCache marks as referenced. CleanReplicationFiles runs the
 * steps in a fixed order. First the mappings are filtered, which yields the log offsets they point
 * to. Next the logs at those offsets are copied, and each one registers its replication source id
 * in the cache. Then the copied mappings are rewritten to point at the logs' new positions, and
 * finally a source is kept only if a surviving log named it. Every pointer acquired on a file is
 * released in a finally block.
 */
using System;
using System.Collections.Generic;


using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class ReplicationCleaner
    {
        public static void CleanReplicationFiles(
            IMemoryMappedStorageFile srcReplicationMappings,
            IMemoryMappedStorageFile srcReplicationLogs,
            LockedStorageFile srcReplicationSources,
            IMemoryMappedStorageFile dstReplicationMappings,
            IMemoryMappedStorageFile dstReplicationLogs,
            LockedStorageFile dstReplicationSources,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var validRowsOffsets = CleanReplicationLogMappings(
                srcReplicationMappings, dstReplicationMappings, referencedObjectsCache);

            // Returns a dictionary from each log's source offset to its destination offset, which
            // the next step uses to rewrite the mapping rows copied above.
            var validRowsOffsetsMapping = CleanReplicationLogs(
                validRowsOffsets, srcReplicationLogs, dstReplicationLogs, referencedObjectsCache);

            // The offsets to fix live in the mapping rows, so the destination mappings file is the
            // one edited here.
            UpdateReplicationLogsOffsets(validRowsOffsetsMapping, dstReplicationMappings);

            // Runs last because CleanReplicationLogs adds each copied log's ReplicationSourceId to
            // the cache; run earlier, sources referenced only through logs would be dropped.
            CleanReplicationSources(srcReplicationSources, dstReplicationSources, referencedObjectsCache);
        }

        /// <summary>
        /// Filters fixed-size IdOffsetIndexRow records after the header and appends the kept ones.
        /// The log offsets go into a HashSet, so two kept mappings that point at the same log row
        /// yield one entry, and that row is copied once.
        /// </summary>
        static unsafe HashSet<long> CleanReplicationLogMappings(
            IMemoryMappedStorageFile srcObjectReplicationMappings,
            IMemoryMappedStorageFile dstObjectReplicationMappings,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress = srcObjectReplicationMappings.AcquireReadPointer(out long srcReadableLength);

            // Reserves room for every source row, which is an upper bound, and the truncate after
            // the loop cuts the file back. Example: with 10 source rows and 3 kept, 10 rows are
            // reserved and the file ends at its previous length plus 3 rows.
            var dstBaseAddress = dstObjectReplicationMappings.AcquireAppendPointer(
                srcReadableLength - CommonFormatSizes.BaseHeaderStructSize, out long dstCurrentLength);

            var dstObjectReplicationMappingsSize = 0L;

            var validRowsOffets = new HashSet<long>();

            try
            {
                var dstRby = (IdOffsetIndexRow*)(dstBaseAddress + dstCurrentLength);

                for (long offset = CommonFormatSizes.BaseHeaderStructSize;
                     offset < srcReadableLength;
                     offset += CommonFormatSizes.IdOffsetIndexStructSize)
                {
                    IdOffsetIndexRow mapping = *(IdOffsetIndexRow*)(srcBaseAddress + offset);

                    // A dropped mapping's log row is still copied if another kept mapping shares
                    // its offset.
                    if (!referencedObjectsCache.IsIdReferenced(mapping.Id))
                        continue;

                    validRowsOffets.Add(mapping.Offset);

                    *dstRby = mapping;
                    dstRby += 1;

                    dstObjectReplicationMappingsSize += CommonFormatSizes.IdOffsetIndexStructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcObjectReplicationMappings.FilePath);

                // On failure the append pointer is released with a length of zero rather than the
                // partial count.
                dstObjectReplicationMappingsSize = 0L;

                throw;
            }
            finally
            {
                srcObjectReplicationMappings.ReleaseReadPointer();

                dstObjectReplicationMappings.ReleaseAppendPointer(dstObjectReplicationMappingsSize);
            }

            dstObjectReplicationMappings.Truncate(
                dstCurrentLength + dstObjectReplicationMappingsSize);

            return validRowsOffets;
        }

        static unsafe IDictionary<long, long> CleanReplicationLogs(
            HashSet<long> validRowsOffsets,
            IMemoryMappedStorageFile srcReplicationLogs,
            IMemoryMappedStorageFile dstReplicationLogs,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var srcBaseAddress = srcReplicationLogs.AcquireReadPointer(
                out long srcReadableLength);

            // The reservation is exact, since exactly one ReplicationLogRow is written per
            // collected offset.
            long dstObjectReplicationLogsSize = 
                validRowsOffsets.Count * CommonFormatSizes.ReplicationLogRowStructSize;

            var dstBaseAddress = dstReplicationLogs.AcquireAppendPointer(
                dstObjectReplicationLogsSize, out long dstCurrentLength);

            var offsetsMapping = new Dictionary<long, long>(validRowsOffsets.Count);

            try
            {
                var dstRby = (ReplicationLogRow*)(dstBaseAddress + dstCurrentLength);

                // HashSet enumeration order is unspecified, so logs may land in a different order
                // than in the source. That is harmless because the mappings are rewritten by
                // lookup, not by position.
                foreach (long offset in validRowsOffsets)
                {
                    ReplicationLogRow replicationLog = *(ReplicationLogRow*)(srcBaseAddress + offset);

                    referencedObjectsCache.AddReferencedId(replicationLog.ReplicationSourceId);

                    *dstRby = replicationLog;

                    // The new offset is the write position before the row is written, measured
                    // from the file base. Example: if appending began at 100, the first copied row
                    // maps to 100 and the second to 100 plus one row size.
                    offsetsMapping.Add(offset, dstCurrentLength);

                    dstRby += 1;

                    dstCurrentLength += CommonFormatSizes.ReplicationLogRowStructSize;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine could have run out of space.",
                    srcReplicationLogs.FilePath);

                dstObjectReplicationLogsSize = 0L;

                throw;
            }
            finally
            {
                srcReplicationLogs.ReleaseReadPointer();

                dstReplicationLogs.ReleaseAppendPointer(dstObjectReplicationLogsSize);
            }

            return offsetsMapping;
        }

        /// <summary>
        /// Walks every row of the mappings file and overwrites its offset field, which starts
        /// IdOffsetIndexRowIdLength bytes into the row, with the value looked up in the dictionary.
        /// </summary>
        static unsafe void UpdateReplicationLogsOffsets(
            IDictionary<long, long> offsetsMapping,
            IMemoryMappedStorageFile dstObjectReplicationLogs)
        {
            var baseAddress = dstObjectReplicationLogs.AcquireEditPointer(out long readableLength);

            try
            {
                for (long mappingOffset = CommonFormatSizes.BaseHeaderStructSize;
                     mappingOffset < readableLength;
                     mappingOffset += CommonFormatSizes.IdOffsetIndexStructSize)
                {
                    var replicationLogOffset = (long*)
                        (baseAddress + mappingOffset + CommonFormatSizes.IdOffsetIndexRowIdLength);

                    // The dictionary holds only the offsets of copied logs, so a row pointing
                    // anywhere else aborts the whole edit; the finally block still releases the
                    // pointer.
                    if (!offsetsMapping.TryGetValue(*replicationLogOffset, out long newOffset))
                    {
                        throw new Exception(
                            string.Format(
                                "The offset {0} was not found inside the 'objectreplicationlogs.dat' mappings dictionary.",
                                *replicationLogOffset));
                    }

                    *replicationLogOffset = newOffset;
                }
            }
            finally
            {
                dstObjectReplicationLogs.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Sources are variable-length records, read through a BinaryReader until its position
        /// reaches the length reported at acquisition. The append writer is committed only after
        /// the whole file is read and is rolled back on any exception.
        /// </summary>
        static void CleanReplicationSources(
            LockedStorageFile srcReplicationSources,
            LockedStorageFile dstReplicationSources,
            ReferencedObjectsCache referencedObjectsCache)
        {
            var replicationSources = srcReplicationSources.AcquireBinaryReader(out long sourceIndexLength);
            var dstReplicationIndex = dstReplicationSources.AcquireBinaryWriterForAppend();

            // One row instance is reused and refilled by each Read call.
            var validRow = ReplicationSourceRow.Empty;

            try
            {
                while (replicationSources.Position < sourceIndexLength)
                {
                    ReplicationSourceReader.Read(ref validRow, replicationSources);

                    if (!referencedObjectsCache.IsIdReferenced(validRow.Id))
                        continue;

                    ReplicationSourceWriter.Write(validRow, dstReplicationIndex);
                }

                dstReplicationSources.CommitForAppend(dstReplicationIndex);
            }
            catch
            {
                dstReplicationSources.RollbackForAppend(dstReplicationIndex);

                throw;
            }
            finally
            {
                srcReplicationSources.ReleaseReader(replicationSources);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}

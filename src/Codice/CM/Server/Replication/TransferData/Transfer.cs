/*
 * Copies file revision data from a replication reader to a writer on parallel tasks. Run totals
 * the revision sizes for progress, has DistributeRevsInSimilarSizedChunks split the revisions into
 * one chunk list per task, starts a task per list and waits for all of them. Each task transfers
 * its chunks in order and checks for cancellation before each one. A chunk is either one 4 MB
 * slice of a large revision or a group of whole small revisions fetched in one request. Each
 * written packet reports its bytes against the total, and a failure is reported, rethrown and
 * surfaces from Task.WaitAll.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using Codice.LogWrapper;
using Codice.CM.Server.Replication.Data;

namespace Codice.CM.Server.Replication.TransferData
{
    public static class Transfer
    {
        /// <summary>
        /// Exactly one of BigSegment and SmallSegments is set, depending on the constructor used.
        /// TransferChunk tests SmallSegments for null to pick the path.
        /// </summary>
        public class Chunk
        {
            public readonly RevSegment BigSegment = null;
            public readonly List<RevSegment> SmallSegments = null;

            internal Chunk(List<RevSegment> smallSegments)
            {
                SmallSegments = smallSegments;
            }

            internal Chunk(RevSegment big)
            {
                BigSegment = big;
            }

            /// <summary>
            /// Segment is the zero-based 4 MB slice index within the revision, and RevSize is the
            /// size of the whole revision, not of the slice. Small revisions always use segment 0.
            /// </summary>
            public class RevSegment
            {
                public readonly long Id = -1;
                public readonly ulong Segment = 0;

                public readonly long RevSize = -1;

                internal RevSegment(long id, ulong segment, long revSize)
                {
                    Id = id;
                    Segment = segment;
                    RevSize = revSize;
                }
            }
        }

        /// <summary>
        /// Times are milliseconds summed from Environment.TickCount differences. One instance is
        /// passed by ref through every task.
        /// </summary>
        private struct Stats
        {
            internal int WriteDataTime;
            internal int ReadDataTime;

            internal int NumSmallBlocks;
            internal int NumBigBlocks;

            internal long TotalRevsSize;
        }

        internal static void Run(
            List<RevisionInfo> fileRevs,
            IReplicationDataReader reader,
            IReplicationDataWriter writer,
            Action<ReplicationStatus> SetStatusAction,
            Func<bool> IsCancelledFunc,
            Action<long, long> UpdateSaveDataStatusAction,
            Action<Exception> SetErrorStatusAction,
            int threadCount)
        {
            Stats stats = new Stats();

            ReplicationStatus saveDataStatus = new ReplicationStatus(); saveDataStatus.Status = EnumReplicationStatus.IntroducingData;
            SetStatusAction(saveDataStatus);

            foreach(RevisionInfo revInfo in fileRevs)
                stats.TotalRevsSize += revInfo.Size;

            // A non-positive thread count falls back to one task. Distribute returns fewer lists
            // than threadCount when there are fewer chunks, so the number of tasks follows
            // chunks.Count.
            if (threadCount <= 0)
                threadCount = 1;

            List<List<Chunk>> chunks = DistributeRevsInSimilarSizedChunks.Distribute(fileRevs, threadCount);
            mLog.InfoFormat("Storing data. {0} threads. {1} chunks. {2} revs", threadCount, chunks.Count, fileRevs.Count);

            Task[] tasks = new Task[chunks.Count];

            for (int index = 0; index < chunks.Count; index ++)
            {
                // The loop variable is copied so that each closure keeps its own index. The for
                // variable is shared across iterations and could be read after it had moved on.
                int taskNumber = index;

                tasks[index] = Task.Run(() =>
                {
                    TransferChunks( 
                        taskNumber,
                        chunks[taskNumber], reader, writer, //input output
                        SetStatusAction, IsCancelledFunc, UpdateSaveDataStatusAction, SetErrorStatusAction, // callbacks
                        ref stats);
                });
            }

            // Blocks until every task ends. If any task threw, WaitAll throws an
            // AggregateException once all tasks have finished.
            Task.WaitAll(tasks);
            mLog.InfoFormat("Store Data finished. Total time reading {0} ms. Total time writing {1} ms. {2} small blocks. {3} big blocks",
                stats.ReadDataTime, stats.WriteDataTime, stats.NumSmallBlocks, stats.NumBigBlocks);
        }

        private static void TransferChunks(
            int taskNumber,
            List<Chunk> chunks,
            IReplicationDataReader reader, IReplicationDataWriter writer, //in - out
            Action<ReplicationStatus> SetStatusAction, Func<bool> IsCancelledFunc, Action<long, long> UpdateSaveDataStatusAction, Action<Exception> SetErrorStatusAction, // callbacks
            ref Stats stats)
        {
            mLog.InfoFormat("{0} - TransferChunks task running", taskNumber);

            if (chunks == null || chunks.Count == 0)
                return;

            foreach (Chunk chunk in chunks)
            {
                // Cancellation is checked only between chunks, so a chunk already in progress
                // completes.
                if (IsCancelledFunc())
                    break;

                TransferChunk(chunk, reader, writer, UpdateSaveDataStatusAction, SetErrorStatusAction, ref stats);
            }

            mLog.InfoFormat("{0} - TransferChunks task finishing", taskNumber);
        }

        private static void TransferChunk(
            Chunk chunk,
            IReplicationDataReader reader,
            IReplicationDataWriter writer, //in - out
            Action<long, long> UpdateSaveDataStatusAction, Action<Exception> SetErrorStatusAction, // callbacks
            ref Stats stats)
        {
            // On failure, the error is logged and reported through SetErrorStatusAction and then
            // rethrown, which abandons the task's remaining chunks.
            try
            {
                if (chunk.SmallSegments != null)
                    ReadAndWriteSmallSegments(chunk.SmallSegments, reader, writer, UpdateSaveDataStatusAction, ref stats);
                else
                    ReadAndWriteBigSegment(chunk.BigSegment, reader, writer, UpdateSaveDataStatusAction, ref stats);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error replicating data. {0}. {1}", ex.Message, ex.StackTrace);
                SetErrorStatusAction(ex);
                throw;
            }
            finally
            {
                // Transacted data and the call context for this thread are cleaned up whether the
                // transfer succeeded or failed.
                TransactionManager.Get().CleanUpTransactedDataForInternalThread();
                CmCallContext.Current.Clean();
            }
        }

        private static void ReadAndWriteBigSegment(
            Chunk.RevSegment bigSegment,
            IReplicationDataReader reader,
            IReplicationDataWriter writer,
            Action<long, long> UpdateSaveDataStatusAction,
            ref Stats stats)
        {
            int milliseconds = Environment.TickCount;

            DataPacket packet = reader.GetObjectData(bigSegment.Id, bigSegment.Segment);
            stats.NumBigBlocks ++;

            stats.ReadDataTime += Environment.TickCount - milliseconds;

            // A null packet still counts as a big block, but nothing is written and no progress is
            // reported.
            if (packet == null)
                return;

            try
            {
                // Whether this is the revision's final slice is read from the packet before the
                // packet is handed to the writer.
                bool isLastBigPacket = packet.GetReader().BigPacketIsLast();

                milliseconds = Environment.TickCount;
                writer.WriteObjectsData(packet);
                stats.WriteDataTime += Environment.TickCount - milliseconds;

                // Progress is one full 4 MB slice, except for the last slice of a revision whose
                // size is not a multiple of 4 MB. For example, a 10 MB revision reports 4, 4 and 2
                // MB, and an 8 MB revision reports 4 and 4.
                long packageBytes = DOWN_PACKAGE_SIZE;

                if (isLastBigPacket && bigSegment.RevSize % DOWN_PACKAGE_SIZE != 0)
                    packageBytes = bigSegment.RevSize % DOWN_PACKAGE_SIZE;

                UpdateSaveDataStatusAction(packageBytes, stats.TotalRevsSize);
            }
            finally
            {
                // The buffer is released even when writing throws.
                packet.ReleaseBuffer();
            }
        }

        private static void ReadAndWriteSmallSegments(
            List<Chunk.RevSegment> smallSegments,
            IReplicationDataReader reader,
            IReplicationDataWriter writer,
            Action<long, long> UpdateSaveDataStatusAction,
            ref Stats stats)
        {
            // Progress for a group is the sum of its revisions' sizes. It is reported only after a
            // successful write, and a null packet reports nothing.
            long packageBytes = 0;

            foreach (Chunk.RevSegment segment in smallSegments)
                packageBytes += segment.RevSize;

            int milliseconds = Environment.TickCount;

            stats.NumSmallBlocks ++;
            // All revisions of the group are requested in one call by id alone, since each small
            // revision is fetched whole.
            DataPacket packet = reader.GetObjectsData(GetRevIds(smallSegments));

            stats.ReadDataTime += Environment.TickCount - milliseconds;

            if (packet == null)
                return;

            try
            {
                milliseconds = Environment.TickCount;
                writer.WriteObjectsData(packet);
                stats.WriteDataTime += Environment.TickCount - milliseconds;
            }
            finally
            {
                packet.ReleaseBuffer();
            }

            UpdateSaveDataStatusAction(packageBytes, stats.TotalRevsSize);
        }

        private static List<long> GetRevIds(List<Chunk.RevSegment> segments)
        {
            List<long> result = new List<long>(segments.Count);

            for (int i = 0; i < segments.Count; i++)
                result.Add(segments[i].Id);

            return result;
        }

        /// <summary>
        /// This must match the 4 MB slice size used by DistributeRevsInSimilarSizedChunks, or the
        /// last-slice progress arithmetic will not add up to the revision size.
        /// </summary>
        static long DOWN_PACKAGE_SIZE = 4 * 1024 * 1024;
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

/*
 * Reads a batch of blob requests in parallel, each through the blob handler with the shared stats,
 * and stores every result in the array slot of its request. Only after all reads end does it write
 * the results to the packet in request order, skipping requests that gave no data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Blobs
{
    /// <summary>
    /// Reads the requested blobs with up to a given number of readers at once and writes them
    /// to the packet in the order they were requested.
    /// </summary>
    public class ParallelBlobsReader
    {
        public ParallelBlobsReader(int maxReaders, CloudTransferStats stats)
        {
            // A count below 1 becomes 1, since ParallelOptions rejects 0 and treats -1 as
            // unlimited.
            mMaxReaders = Math.Max(1, maxReaders);
            mStats = stats;
        }

        public void ReadObjectsData(
            List<BlobRequest> requests, DataPacketWriter writer, BlobHandler blobHandler)
        {
            BlobData[] results = new BlobData[requests.Count];

            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = mMaxReaders;

            try
            {
                Parallel.For(0, requests.Count, options, i =>
                {
                    results[i] = blobHandler.Read(requests[i].RevId, requests[i].Segment, mStats);
                });
            }
            catch (AggregateException ex)
            {
                // Only the first error reaches the caller, and nothing is written to the packet
                // once a read fails.
                throw ex.InnerExceptions[0];
            }

            foreach (BlobData data in results)
            {
                if (data == null)
                    continue;

                // A negative DataLength means the whole buffer is payload.
                writer.WriteData(
                    data.RevId, data.Compression, data.Segment, data.IsLast, data.Data,
                    data.DataLength >= 0 ? data.DataLength : data.Data.Length);
            }
        }

        readonly int mMaxReaders;
        readonly CloudTransferStats mStats;
    }
}

/*
 * Downloads replicated revision data from blob storage into a DataPacket and reports the
 * downloaded bytes to a cloud usage notifier. The id-based overloads first map each id through the
 * optional translator and then pass the requests to the BlobRequest overload. That overload has a
 * parallel reader write every requested blob into a fresh packet. The reader shares one
 * CloudTransferStats with this class. The difference in its running total before and after a call
 * is therefore the amount reported, even when the download fails.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Blobs;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication.Data
{
    internal class AzureDataReader : IReplicationDataReader
    {
        internal AzureDataReader(
            BlobHandler blobHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            IObjectTranslator objTranslator,
            NotifyCloudUsage notifyUsage,
            int maxBlobReaders)
        {
            mDecryptor = decryptor;
            mEncryptor = encryptor;
            mDownloadStats = new CloudTransferStats();
            mBlobHandler = blobHandler;
            // The parallel reader records into mDownloadStats, which lets GetObjectsData measure
            // each call's traffic by comparing totals.
            mBlobsReader = new ParallelBlobsReader(maxBlobReaders, mDownloadStats);
            mObjTranslator = objTranslator;
            mNotifyUsage = notifyUsage;
        }

        public CloudTransferStats.Stats GetDownloadStats()
        {
            return mDownloadStats.GetStats();
        }

        public DataPacket GetObjectData(long revId, ulong segment)
        {
            // Only the revision id is translated and the segment passes through unchanged; a null
            // translator keeps ids as given.
            if (mObjTranslator != null)
                revId = mObjTranslator.Translate(revId);

            return GetObjectsData(
                new List<BlobRequest>() { new BlobRequest(revId, segment) });
        }

        public DataPacket GetObjectsData(List<long> revIds)
        {
            List<BlobRequest> requests = new List<BlobRequest>(revIds.Count);
            foreach (long revId in revIds)
            {
                // Every id requested through this overload asks for segment 0.
                requests.Add(new BlobRequest(mObjTranslator == null ? revId : mObjTranslator.Translate(revId), 0));
            }

            return GetObjectsData(requests);
        }

        /// <summary>
        /// Request ids are used here as given, so callers must pass ids that are already
        /// translated. The notification runs in finally so bytes moved before a failure are still
        /// reported.
        /// </summary>
        public DataPacket GetObjectsData(List<BlobRequest> requests)
        {
            long previousTotalDownloadedSize = mDownloadStats.GetTotalTransmittedSizeInBytes();

            try
            {
                return DownloadPacket(
                    requests, mDecryptor, mEncryptor, mBlobHandler, mBlobsReader);
            }
            finally
            {
                NotifyDownloadedPacket(previousTotalDownloadedSize, mDownloadStats, mNotifyUsage);
            }
        }

        static DataPacket DownloadPacket(
            List<BlobRequest> requests,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            BlobHandler blobHandler,
            ParallelBlobsReader blobsReader)
        {
            DataPacketBuilder packetBuilder = new DataPacketBuilder(decryptor, encryptor);

            try
            {
                DataPacketWriter packetWriter = packetBuilder.GetWriter();

                try
                {
                    blobsReader.ReadObjectsData(requests, packetWriter, blobHandler);
                }
                finally
                {
                    // EndWrite runs even if reading throws, so the writer is closed before any
                    // buffer release below.
                    packetWriter.EndWrite();
                }

                // When no blob produced data, the buffer is freed and null is returned instead of
                // an empty packet.
                if (packetWriter.IsEmpty())
                {
                    packetBuilder.Packet.ReleaseBuffer();
                    return null;
                }

                return packetBuilder.Packet;
            }
            catch (Exception)
            {
                // The packet buffer is freed before rethrowing because the caller never receives
                // the packet.
                packetBuilder.Packet.ReleaseBuffer();
                throw;
            }
        }

        static void NotifyDownloadedPacket(
            long previousTotalDownloadedSize, CloudTransferStats downloadStats, NotifyCloudUsage notifyUsage)
        {
            // Example: a total of 4000 bytes before the call and 6500 after gives 2500 to report,
            // while no change sends nothing. For downloads the logical data size is passed as 0.
            long downloadSizeToSend =
                downloadStats.GetTotalTransmittedSizeInBytes() - previousTotalDownloadedSize;

            if (downloadSizeToSend <= 0)
                return;

            notifyUsage.Notify(0, (ulong)downloadSizeToSend, TransferType.Downloaded);
        }

        readonly IDataPacketDecryptor mDecryptor;
        readonly IDataPacketEncryptor mEncryptor;
        readonly BlobHandler mBlobHandler;
        readonly ParallelBlobsReader mBlobsReader;
        readonly AzureTransactionAliveKeeper mTransactionKeeper;
        readonly IObjectTranslator mObjTranslator;
        readonly CloudTransferStats mDownloadStats;
        readonly NotifyCloudUsage mNotifyUsage;
    }
}

/*
 * Downloads revision data from cloud blob storage into a DataPacket. It can fetch whole small
 * files (segment 0), a single segment, or paired revision and segment arrays for a proxy. Every
 * request goes through GetObjectsData, which snapshots the shared transfer stats and has
 * ParallelBlobsReader fill the packet's writer. The reader uses a blob handler that is renewed
 * under the lock once its access has expired. Afterwards only the byte delta is reported to the
 * info handler. The decryptor and blob handler can be replaced while downloads run, so both are
 * guarded by mSyncLock; the repository, reader and stats are fixed at construction.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Blobs;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Download
{
    internal class CloudDataPacketDownloader : IDataPacketDownloader
    {
        public CloudDataPacketDownloader(
            RepId repId,
            BlobHandler blobHandler,
            IDataPacketDecryptor decryptor,
            IInfoHandler infoHandler,
            int numBlobReaders)
        {
            mRepId = repId;
            mDownloadStats = new CloudTransferStats();
            // The reader is given the same stats object that GetDownloadStats reports and that
            // NotifyDownloadedPacket compares against, so bytes it reads show up in both places.
            mBlobsReader = new ParallelBlobsReader(numBlobReaders, mDownloadStats);
            mInfoHandler = infoHandler;
            mBlobHandler = blobHandler;

            // Going through SetDecryptor means the first assignment takes the same lock as later
            // replacements.
            SetDecryptor(decryptor);
        }

        internal void SetDecryptor(IDataPacketDecryptor decryptor)
        {
            lock (mSyncLock)
            {
                mDecryptor = decryptor;
            }
        }

        internal CloudTransferStats.Stats GetDownloadStats()
        {
            return mDownloadStats.GetStats();
        }

        /// <summary>
        /// Each revision is requested with segment 0. A null result means the reader wrote nothing.
        /// </summary>
        DataPacket IDataPacketDownloader.GetSmallFilesData(long[] revIds)
        {
            List<BlobRequest> requests = new List<BlobRequest>(revIds.Length);
            for (int i = 0; i < revIds.Length; i++)
            {
                requests.Add(new BlobRequest(revIds[i], 0));
            }

            return GetObjectsData(
                mRepId, requests,
                mDownloadStats, mBlobsReader,
                ((IDataPacketDownloader)this).GetDecryptor(),
                mInfoHandler,
                GetValidBlobHandler());
        }

        DataPacket IDataPacketDownloader.GetSegmentData(long revId, ulong segment)
        {
            return GetObjectsData(mRepId,
                new List<BlobRequest> { new BlobRequest(revId, segment) },
                mDownloadStats, mBlobsReader, ((IDataPacketDownloader)this).GetDecryptor(),
                mInfoHandler,
                GetValidBlobHandler());
        }

        /// <summary>
        /// segments[i] pairs with revIds[i]. If segments is shorter than revIds, the loop throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal DataPacket GetObjectsDataForProxy(long[] revIds, ulong[] segments)
        {
            List<BlobRequest> requests = new List<BlobRequest>(revIds.Length);
            for (int i = 0; i < revIds.Length; i++)
            {
                requests.Add(new BlobRequest(revIds[i], segments[i]));
            }

            return GetObjectsData(
                mRepId, requests,
                mDownloadStats, mBlobsReader,
                ((IDataPacketDownloader)this).GetDecryptor(),
                mInfoHandler,
                GetValidBlobHandler());
        }

        IDataPacketDecryptor IDataPacketDownloader.GetDecryptor()
        {
            lock (mSyncLock)
            {
                return mDecryptor;
            }
        }

        /// <summary>
        /// Returns the current handler while its access has not expired. Otherwise it asks the info
        /// handler for a new read-mode SAS configuration and builds a replacement. Because this
        /// runs under the lock, callers that arrive during a renewal wait for it and then get the
        /// stored handler.
        /// </summary>
        BlobHandler GetValidBlobHandler()
        {
            lock (mSyncLock)
            {
                if (!mBlobHandler.IsAccessExpired())
                    return mBlobHandler;

                try
                {
                    CloudStorageSasConfiguration cloudStorageSasConfiguration =
                        mInfoHandler.GetCloudStorageSasConfiguration(
                            mRepId, CloudStorageAccessModes.Read);

                    mBlobHandler = BlobHandler.Build(mRepId, cloudStorageSasConfiguration);
                }
                catch (Exception ex)
                {
                    ILog log = LogManager.GetLogger("FileDownloader");
                    log.DebugFormat("SAS cannot be renewed." +
                        "Rep:{0}. Error: {1}", mRepId, ex.Message);
                }

                return mBlobHandler;
            }
        }

        static DataPacket GetObjectsData(
            RepId repId,
            List<BlobRequest> requests,
            CloudTransferStats downloadStats,
            ParallelBlobsReader blobsReader,
            IDataPacketDecryptor decryptor,
            IInfoHandler infoHandler,
            BlobHandler blobHandler)
        {
            // The delta computed later covers every byte added to the shared stats between this
            // snapshot and the finally block.
            long previousTotalDownloadedSize = downloadStats.GetTotalTransmittedSizeInBytes();
            try
            {
                return DownloadDataPacket(
                    requests, blobsReader, decryptor, blobHandler);
            }
            finally
            {
                // This runs in finally so that bytes transferred before an exception are still
                // reported.
                NotifyDownloadedPacket(
                    repId,
                    previousTotalDownloadedSize,
                    downloadStats,
                    infoHandler);
            }
        }

        static DataPacket DownloadDataPacket(
            List<BlobRequest> requests,
            ParallelBlobsReader blobsReader,
            IDataPacketDecryptor decryptor,
            BlobHandler blobHandler)
        {
            DataPacket packet = new DataPacket();
            // The decryptor is attached while blobs are written. After a successful write it is
            // cleared and EnableFailOnNotDecryptedData is set.
            packet.SetCryptoInfo(decryptor, null);
            try
            {
                DataPacketWriter writer = packet.GetWriter();

                try
                {
                    blobsReader.ReadObjectsData(requests, writer, blobHandler);
                }
                finally
                {
                    // EndWrite runs even when reading throws, before the outer catch releases the
                    // buffer.
                    writer.EndWrite();
                }

                // An empty write yields null rather than an empty packet, and the buffer is
                // released first.
                if (writer.IsEmpty())
                {
                    packet.ReleaseBuffer();
                    return null;
                }

                packet.SetCryptoInfo(null, null);
                packet.EnableFailOnNotDecryptedData();

                return packet;
            }
            catch
            {
                packet.ReleaseBuffer();
                throw;
            }
        }

        static void NotifyDownloadedPacket(
            RepId repId,
            long previousTotalDownloadedSize,
            CloudTransferStats downloadStats,
            IInfoHandler infoHandler)
        {
            // Example: total 1000 before and 4096 after notifies 3096 bytes. A zero or negative
            // delta returns early, which also keeps the ulong cast from wrapping.
            long currentDownloadSizeDelta =
                downloadStats.GetTotalTransmittedSizeInBytes() - previousTotalDownloadedSize;

            if (currentDownloadSizeDelta <= 0)
                return;

            // A failed notification is logged and swallowed. Because this runs from a finally,
            // that keeps it from replacing the download's result or the exception already in
            // flight.
            try
            {
                infoHandler.NotifyCloudTransferredSize(
                    repId,
                    0,
                    (ulong)currentDownloadSizeDelta,
                    TransferType.Downloaded);
            }
            catch (Exception ex)
            {
                ILog log = LogManager.GetLogger("FileDownloader");
                log.InfoFormat("Azure usage notification failed." +
                    "Rep:{0}. Error: {1}", repId, ex.Message);
            }
        }

        IDataPacketDecryptor mDecryptor;
        BlobHandler mBlobHandler;
        readonly RepId mRepId;
        readonly ParallelBlobsReader mBlobsReader;
        readonly CloudTransferStats mDownloadStats;
        readonly IInfoHandler mInfoHandler;
        /// <summary>
        /// Guards mDecryptor and mBlobHandler.
        /// </summary>
        object mSyncLock = new object();
    }
}

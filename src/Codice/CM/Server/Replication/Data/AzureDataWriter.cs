/*
 * Uploads the contents of a replicated DataPacket to blob storage in parallel. It reports both the
 * logical data size and the bytes actually transmitted to a cloud usage notifier. WriteObjectsData
 * reads the packet entry by entry and turns each entry into a BlobData with a translated revision
 * id. It then queues that BlobData on a ParallelBlobsWriter, which records into this class's
 * CloudTransferStats. The writer calls back into PostWriteAction, which keeps the replication
 * transaction alive while uploads run.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Blobs;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication.Data
{
    internal class AzureDataWriter :
        IReplicationDataWriter, ParallelBlobsWriter.IPostWriteActionExecutor
    {
        public AzureDataWriter(
            RepId repId,
            BlobHandler blobHandler,
            IObjectTranslator objTranslator,
            AzureTransactionAliveKeeper transactionKeeper,
            NotifyCloudUsage notifyUsage,
            int maxBlobWriters)
        {
            mRepId = repId;
            mObjTranslator = objTranslator;
            mTransactionKeeper = transactionKeeper;
            mUploadStats = new CloudTransferStats();
            // Passing this object makes the parallel writer call PostWriteAction, and passing
            // mUploadStats makes its traffic visible to WriteObjectsData.
            mParallelWriter = new ParallelBlobsWriter(maxBlobWriters, blobHandler, this, mUploadStats);
            mNotifyUsage = notifyUsage;
        }

        public void WriteObjectsData(DataPacket packet)
        {
            if (packet == null)
                return;

            // The stats total is captured first so only this packet's transmitted bytes are
            // reported. If UploadPacket throws, uploadSize stays 0, yet finally still reports
            // whatever bytes were transmitted.
            long previousTotalUploadedSize = mUploadStats.GetTotalTransmittedSizeInBytes();

            ulong uploadSize = 0;
            try
            {
                uploadSize = UploadPacket(packet, mParallelWriter, mObjTranslator);
            }
            finally
            {
                NotifyUploadedPacket(uploadSize, previousTotalUploadedSize, mUploadStats, mNotifyUsage);
            }
        }

        internal CloudTransferStats.Stats GetUploadStats()
        {
            return mUploadStats.GetStats();
        }

        void ParallelBlobsWriter.IPostWriteActionExecutor.PostWriteAction(
            BlobData data)
        {
            // The keeper throttles itself, so most of these callbacks return without a remote
            // round trip.
            mTransactionKeeper.KeepTransactionAlive();
        }

        static ulong UploadPacket(
            DataPacket packet,
            ParallelBlobsWriter parallelWriter,
            IObjectTranslator objTranslator)
        {
            ParallelBlobsWriter.IWriterAsyncResult asyncResult =
                parallelWriter.StartParallelWrite();

            try
            {
                return EnqueuePacketContent(packet, asyncResult, objTranslator);
            }
            catch (Exception)
            {
                // Cancel stops pending writes when queuing fails. WaitForFinish in finally then
                // blocks until the workers stop, so no write is still running when this method
                // returns or rethrows.
                asyncResult.Cancel();
                throw;
            }
            finally
            {
                asyncResult.WaitForFinish();
            }
        }

        static ulong EnqueuePacketContent(
            DataPacket packet,
            ParallelBlobsWriter.IWriterAsyncResult asyncResult,
            IObjectTranslator objTranslator)
        {
            // Avoid encrypting blocks while transmitting to blob
            packet.SetCryptoInfo(null, null);

            ulong packetDataSize = 0;

            PacketFileReader packetReader = packet.GetReader();
            try
            {
                while (!packetReader.Eof())
                {
                    PacketFileReader.FileData fileData = packetReader.ReadFileData();

                    uint dataSize = (uint)fileData.Data.Length;

                    // Example: an entry with 1000 data bytes adds 1000 plus the metadata size
                    // computed from the blob name built from its object id and segment.
                    packetDataSize +=
                        dataSize + BlobSizeCalculator.GetBlobMetadataSize(
                            BlobHandler.GetBlobName(fileData.objId, fileData.segment));

                    // A false result means the writer accepts no more data, so reading stops and
                    // the size gathered so far is returned.
                    if (!asyncResult.EnqueueDataToWrite(
                        BuildBlobData(ref fileData, objTranslator)))
                    {
                        return packetDataSize;
                    }
                }

                return packetDataSize;
            }
            finally
            {
                // The reader is closed whether the loop ends normally, stops early or throws.
                packetReader.CloseRead();
            }
        }

        static BlobData BuildBlobData(
            ref PacketFileReader.FileData fileData, IObjectTranslator objTranslator)
        {
            BlobData data = new BlobData();
            // A null translator keeps the packet's object id as the blob's revision id.
            data.RevId = objTranslator == null
                ? fileData.objId
                : objTranslator.Translate(fileData.objId);

            data.Compression = fileData.compression;
            data.Data = fileData.Data;
            data.Segment = fileData.segment;
            data.IsLast = fileData.bLastSegment;
            return data;
        }

        static void NotifyUploadedPacket(
            ulong packetDataSize,
            long previousTotalUploadedSize,
            CloudTransferStats uploadStats,
            NotifyCloudUsage notifyUsage)
        {
            long uploadedSizeToSend =
                uploadStats.GetTotalTransmittedSizeInBytes() - previousTotalUploadedSize;

            // A negative stats difference is clamped to 0 so the cast to ulong below cannot wrap
            // to a huge value.
            if (uploadedSizeToSend < 0)
                uploadedSizeToSend = 0;

            // Nothing is sent only when both sizes are zero, so a failed upload can still report
            // transmitted bytes with a zero data size.
            if (packetDataSize == 0 && uploadedSizeToSend == 0)
                return;

            notifyUsage.Notify(packetDataSize, (ulong)uploadedSizeToSend, TransferType.Uploaded);
        }

        readonly RepId mRepId;
        readonly IObjectTranslator mObjTranslator;
        readonly AzureTransactionAliveKeeper mTransactionKeeper;
        readonly CloudTransferStats mUploadStats;
        readonly ParallelBlobsWriter mParallelWriter;
        readonly NotifyCloudUsage mNotifyUsage;
    }
}

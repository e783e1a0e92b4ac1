/*
 * Copies a repository's selected blobs out of its local data files into a write cache and queues
 * each cached file for cloud upload. ForCloud takes the per-data-file grouping, borrows one pooled
 * buffer for the whole repository and calls DumpFileBlobsForCloud for each data file. That method
 * opens a reader, reads each blob into the shared BlobRow, writes it to the cache and hands the
 * path to the uploader.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server.Cloud;
using Codice.Utils.Buffers;

using DatalayerFs;
using DatalayerFs.Serializers;
using static DatalayerFs.Cloud.UploadWriteCacheToCloud;

namespace Codice.CM.Loader.JetConvert
{
    internal static class DumpBlobs
    {
        internal static void ForCloud(
            uint orgId,
            RepId repId,
            Dictionary<uint, List<BlobIndex>> requestsByDataFile,
            StorageFiles storageFiles,
            UploadToCloud uploadToCloud,
            string writeCacheBasePath)
        {
            byte[] readUncompressedBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                FLEXIBLE_POOL_LARGE_ID);

            try
            {
                string repFolder = OrganizationFolder.Get(orgId);
                string repFolderInCache = CacheRepositoryPath.Get(
                    repFolder, repId, writeCacheBasePath);

                // One BlobRow backed by the pooled buffer is reused for every blob, so each blob
                // must be written to the cache before the next read overwrites it.
                BlobRow blob = new BlobRow();
                blob.Data = readUncompressedBuffer;

                foreach (KeyValuePair<uint, List<BlobIndex>> fileRequests in requestsByDataFile)
                {
                    DumpFileBlobsForCloud(
                        orgId, repId,
                        storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileRequests.Key),
                        fileRequests.Value, storageFiles, ref blob, uploadToCloud,
                        repFolderInCache);
                }
            }
            finally
            {
                // Returned even when a read, write or upload call throws, so the pool gets its
                // buffer back.
                FlexibleBufferPool.Shared.ReturnBuffer(readUncompressedBuffer);
            }
        }

        static void DumpFileBlobsForCloud(
            uint orgId,
            RepId repId,
            LockedStorageFile blobFile, 
            List<BlobIndex> fileRequests,
            StorageFiles storageFiles,
            ref BlobRow blob,
            UploadToCloud uploadToCloud,
            string repFolderInCache)
        {
            long length;
            PlasticBinaryReader bytesReader = blobFile.AcquireBinaryReader(out length);
            try
            {
                foreach (BlobIndex request in fileRequests)
                {
                    // request.Offset is the same value GroupByFileNumber divided by the data file
                    // size; GetFileOffset is given that size to locate the blob within this file.
                    long reqOffset = DatalayerFs.Serializers.BlobReader.GetFileOffset(
                        request.Offset, storageFiles.BlobDataFileSize);

                    DatalayerFs.Serializers.BlobReader.ReadBufferedBlob(
                        bytesReader, reqOffset, ref blob);

                    string cacheBlobPath = CacheFile.Write(
                        repFolderInCache,
                        request.ObjectId,
                        blob.Compression,
                        (ulong)request.Segment,
                        blob.IsLast,
                        blob.Data,
                        blob.Length);

                    // Upload receives only the cache path, so the cached file must stay on disk
                    // until it is consumed. The command deletes the cache folder only after
                    // waiting for the uploader to finish.
                    uploadToCloud.Upload(
                        orgId, repId, 
                        request.ObjectId, (ulong)request.Segment, 
                        cacheBlobPath);
                }
            }
            finally
            {
                blobFile.ReleaseReader(bytesReader);
            }
        }

        const int FLEXIBLE_POOL_LARGE_ID = 5242880;
    }
}

/*
 * Stores, archives and removes blob data for the current organization. Each segment is written as
 * a file under the write cache, and that file is handed to the cloud uploader. The organization
 * name comes from OrganizationContext and is resolved to an id that selects the folder. Each write
 * path adds up data bytes plus a computed per-blob metadata size and reports the total to
 * ServerPartialUsage once, after its loop. Removal and unarchiving go through CloudDeleteBlobs,
 * and archiving first deletes the old segment files before writing external-data descriptors in
 * their place.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.Utils.Buffers;

namespace DatalayerFs.Cloud
{
    class CloudBlobStore : IBlobStore
    {
        internal CloudBlobStore(
            string serverId,
            string writeCachePath,
            FlexibleBufferPool bufferPool,
            UploadWriteCacheToCloud uploadToCloud,
            IExistOnCloud existOnCloud,
            IDeleteFromCloud deletedFromCloud,
            IGetOrganizationId getOrganizationId,
            Func<string, uint, RepId, string> calculateOrgIdRepIdPrefix,
            Proxy readCache)
        {
            mServerId = serverId;
            mWriteCachePath = writeCachePath;
            mBufferPool = bufferPool;
            mUploadToCloud = uploadToCloud;
            mExistOnCloud = existOnCloud;
            mDeletedFromCloud = deletedFromCloud;
            mGetOrganizationId = getOrganizationId;
            mCalculateOrgIdRepIdPrefix = calculateOrgIdRepIdPrefix;
            mReadCache = readCache;
        }

        void IBlobStore.SaveFilesData(
            RepId repId, IList<ObjectData> fileDatas)
        {
            if (fileDatas.Count == 0)
                return;

            string orgName = OrganizationContext.GetCurrentOrganization();

            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, orgName);

            string repPath = CacheRepositoryPath.Get(
                OrganizationFolder.Get(orgId), repId, mWriteCachePath);

            // The prefix string is only needed for its length, which is computed once per call and
            // feeds every metadata size calculation.
            int blobRepPrefixLength = mCalculateOrgIdRepIdPrefix.Invoke(mServerId, orgId, repId).Length;

            uint blobLength = 0;

            foreach (ObjectData data in fileDatas)
            {
                // A DataLen of -1 means the whole Data array is used. For example, a 4096-byte
                // array with DataLen -1 writes 4096 bytes.
                int dataLength = data.DataLen == -1 ? data.Data.Length : data.DataLen;

                string filePath = CacheFile.Write(
                    repPath,
                    data.FIdObject,
                    data.CompressionType,
                    data.Segment,
                    data.bLast,
                    data.Data,
                    dataLength);

                // The upload is given the path of the cache file just written.
                mUploadToCloud.Upload(orgId, repId, data.FIdObject, data.Segment, filePath);

                blobLength += (uint)dataLength;
                blobLength += CalculateBlobMetadataLength.Calculate(data.FIdObject, data.Segment, blobRepPrefixLength);
            }

            // Usage is reported once, after every blob has been written and handed to the
            // uploader.
            Codice.CM.Server.Cloud.ServerPartialUsage.AddDataBytes(orgName, repId, blobLength);
        }

        void IBlobStore.InsertDataPacket(
            RepId repId, DataPacket packet, IObjectTranslator translator, bool bCheckDataExists)
        {
            string orgName = OrganizationContext.GetCurrentOrganization();

            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, orgName);

            string repPath = CacheRepositoryPath.Get(
                OrganizationFolder.Get(orgId), repId, mWriteCachePath);

            packet.DisableFailOnNotDecryptedData();

            PacketFileReader.FileData fileData = new PacketFileReader.FileData();

            PacketFileReader packetReader = packet.GetReader();

            try
            {
                // Without the existence check, the buffer is sized to the whole packet, which can
                // hold any single file data. With the check, the metadata pass gives the largest
                // file data size instead.
                int maxFileDataSize = (int)packet.GetSize();
                HashSet<DataObjIdPlusSegment> existingFileData = null;

                if (bCheckDataExists)
                {
                    // This metadata pass reads through the packet once and then resets the reader,
                    // so the loop below can read it again from the start.
                    PacketMetadata metadata = GetMetadataInfo(packetReader, translator);

                    maxFileDataSize = metadata.MaxFileDataSize;
                    existingFileData = ExistingFileData.Get(
                        orgId,
                        repId,
                        metadata.FileDatas,
                        mWriteCachePath,
                        mReadCache.BasePath,
                        mExistOnCloud);
                }

                // The pooled buffer is reused for every file data in the packet and given back in
                // the finally block.
                fileData.Data = mBufferPool.TakeBufferUsingConfiguredWaitTime(maxFileDataSize);

                int blobRepPrefixLength = mCalculateOrgIdRepIdPrefix.Invoke(mServerId, orgId, repId).Length;

                uint blobLength = 0;

                while (!packetReader.Eof())
                {
                    int dataSize = packetReader.ReadFileData(ref fileData);

                    // Translation has to happen before the existence check so the ids match the
                    // translated ids collected in the metadata pass.
                    if (translator != null)
                        fileData.objId = translator.Translate(fileData.objId);

                    // Segments that already exist are neither written nor uploaded, and they are
                    // not counted toward usage.
                    if (bCheckDataExists &&
                        existingFileData.Contains(
                            new DataObjIdPlusSegment(
                                fileData.objId, fileData.segment)))
                        continue;

                    string filePath = CacheFile.Write(
                        repPath,
                        fileData.objId,
                        fileData.compression,
                        fileData.segment,
                        fileData.bLastSegment,
                        fileData.Data,
                        dataSize);

                    mUploadToCloud.Upload(orgId, repId, fileData.objId, fileData.segment, filePath);

                    blobLength += (uint)dataSize;
                    blobLength += CalculateBlobMetadataLength.Calculate(fileData.objId, fileData.segment, blobRepPrefixLength);
                }

                Codice.CM.Server.Cloud.ServerPartialUsage.AddDataBytes(orgName, repId, blobLength);
            }
            finally
            {
                // Runs even when writing fails, so the buffer always goes back to the pool and the
                // reader is always closed.
                mBufferPool.ReturnBuffer(fileData.Data);
                packetReader.CloseRead();
            }
        }

        void IBlobStore.RemoveFilesData(
            RepId repId, IList<long> revIds)
        {
            string orgName = OrganizationContext.GetCurrentOrganization();

            // Copying revIds into a HashSet drops duplicate ids before deletion.
            CloudDeleteBlobs.DeleteFiles(
                Organizations.GetOrganizationIdFromName(mGetOrganizationId, orgName),
                repId,
                new HashSet<long>(revIds),
                mWriteCachePath,
                mDeletedFromCloud,
                mReadCache,
                orgName);
        }

        void IBlobStore.ArchiveData(
            RepId repId, ArchiveSegment[] segments, Guid volume, string comment, string baseFileName)
        {
            string orgName = OrganizationContext.GetCurrentOrganization();

            uint orgId = Organizations.GetOrganizationIdFromName(mGetOrganizationId, orgName);

            string organizationFolder = OrganizationFolder.Get(orgId);

            string repFolder = CacheRepositoryPath.Get(
                organizationFolder, repId, mWriteCachePath);

            // Old segment files are removed from the write and read caches before their
            // external-data descriptors are written.
            CloudDeleteBlobs.DeleteArchiveSegments(
                repId, segments, repFolder, organizationFolder, mReadCache);

            int blobRepPrefixLength = mCalculateOrgIdRepIdPrefix.Invoke(mServerId, orgId, repId).Length;

            uint blobLength = 0;

            foreach (ArchiveSegment segment in segments)
            {
                // The stored blob is the serialized ExternalDataInfo for the volume, not the file
                // content.
                byte[] blobFragment = ExternalDataInfo.Create(
                    volume, comment, baseFileName, repId, segment.RevId).ToByteArray();

                string filePath = CacheFile.Write(
                    repFolder,
                    segment.RevId,
                    256,
                    segment.Segment,
                    segment.bLast,
                    blobFragment,
                    blobFragment.Length);

                mUploadToCloud.Upload(orgId, repId, segment.RevId, segment.Segment, filePath);

                blobLength += (uint)blobFragment.Length;
                blobLength += CalculateBlobMetadataLength.Calculate(segment.RevId, segment.Segment, blobRepPrefixLength);
            }

            Codice.CM.Server.Cloud.ServerPartialUsage.AddDataBytes(orgName, repId, blobLength);
        }

        void IBlobStore.UnarchiveData(RepId repId, long[] revIds)
        {
            string orgName = OrganizationContext.GetCurrentOrganization();

            // Unarchiving deletes the descriptor blobs in the same way as RemoveFilesData.
            CloudDeleteBlobs.DeleteFiles(
                Organizations.GetOrganizationIdFromName(mGetOrganizationId, orgName),
                repId,
                new HashSet<long>(revIds),
                mWriteCachePath,
                mDeletedFromCloud,
                mReadCache,
                orgName);
        }

        /// <summary>
        /// Scans the packet's metadata to get the largest file data size and the translated id and
        /// segment pairs, then resets the reader so the caller can read the data.
        /// </summary>
        static PacketMetadata GetMetadataInfo(PacketFileReader reader, IObjectTranslator translator)
        {
            int maxFileDataSize = 0;

            List<DataObjIdPlusSegment> fileDatas = new List<DataObjIdPlusSegment>();

            PacketFileReader.FileData fileData = new PacketFileReader.FileData();

            while (!reader.Eof())
            {
                // The value returned by ReadFileMetadata is taken as that entry's data size.
                maxFileDataSize = Math.Max(
                    maxFileDataSize, reader.ReadFileMetadata(ref fileData));

                if (translator == null)
                {
                    fileDatas.Add(new DataObjIdPlusSegment(fileData.objId, fileData.segment));
                    continue;
                }

                fileDatas.Add(new DataObjIdPlusSegment(
                    translator.Translate(fileData.objId), fileData.segment));
            }

            reader.Reset();

            return new PacketMetadata(fileDatas, maxFileDataSize);
        }

        struct PacketMetadata
        {
            internal readonly List<DataObjIdPlusSegment> FileDatas;
            internal readonly int MaxFileDataSize;

            internal PacketMetadata(List<DataObjIdPlusSegment> fileDatas, int maxFileDataSize)
            {
                FileDatas = fileDatas;
                MaxFileDataSize = maxFileDataSize;
            }
        }

        static class CalculateBlobMetadataLength
        {
            internal static uint Calculate(long revId, ulong segment, int blobRepPrefixLength)
            {
                // The length counts the digits of revId, plus one, plus the digits of segment,
                // plus the prefix length. Example: revId 1234, segment 0 and prefix 20 give
                // 4+1+1+20 = 26, which is passed to GetBlobMetadataSize.
                double revIdLength = GetNumberLengthForLong(revId) + 1 + GetNumberLengthForULong(segment);

                return BlobMetadata.GetBlobMetadataSize((ushort) (blobRepPrefixLength + revIdLength));
            }

            private static double GetNumberLengthForULong(ulong number)
            {
                // Numbers below 10 count as one digit, which also keeps 0 away from Log10. For
                // example, 100 gives floor(2+1) = 3.
                return number < 10 ? 1 : Math.Floor(Math.Log10(number) + 1);
            }


            private static double GetNumberLengthForLong(long number)
            {
                // Any value below 10, including negative ones, counts as one digit.
                return number < 10 ? 1 : Math.Floor(Math.Log10(number) + 1);
            }
        }

        readonly UploadWriteCacheToCloud mUploadToCloud;
        readonly IExistOnCloud mExistOnCloud;
        readonly IDeleteFromCloud mDeletedFromCloud;
        readonly IGetOrganizationId mGetOrganizationId;

        readonly string mServerId;
        readonly string mWriteCachePath;

        readonly Func<string, uint, RepId, string> mCalculateOrgIdRepIdPrefix;

        readonly FlexibleBufferPool mBufferPool;
        readonly Proxy mReadCache;
    }
}

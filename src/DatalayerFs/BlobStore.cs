/*
 * Stores and removes per-repository file data blobs through BlobWriter. Each operation resolves
 * the organization id first. It then passes BlobWriter both the repository's blob index file and
 * that repository's entry in the shared blob index cache. Packet inserts read every entry into
 * memory before writing, optionally dropping entries whose data already exists. Archiving deletes
 * a revision's current blobs and writes small reference records in their place; unarchiving
 * deletes the records for the given revisions.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    class BlobStore : IBlobStore
    {
        /// <summary>
        /// Revision ids are narrowed to int and gathered in a set, so a repeated id is deleted
        /// once. An empty list returns before the organization is resolved or any file is opened.
        /// </summary>
        void IBlobStore.RemoveFilesData(RepId repId, IList<long> revIds)
        {
            if (revIds.Count == 0)
                return;

            HashSet<int> objectIds = new HashSet<int>();

            foreach(long lRevId in revIds)
            {
                int iRevId = (int)lRevId;
                objectIds.Add(iRevId);
            }
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            BlobWriter.DeleteDataForObjectIds(
                objectIds,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));
        }

        void IBlobStore.SaveFilesData(
            RepId repId, IList<ObjectData> fileDatas)
        {
            mStorageFiles.EnsureMinDiskFreeSpace();

            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            BlobWriter.Write(
                organizationId,
                repId,
                fileDatas,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// Reads all entries from the packet into a list first, translating each object id when a
        /// translator is given. This way the existence filter and the write both see the final ids.
        /// When bCheckDataExists is set, entries already known to the blob index cache are dropped.
        /// The reader is closed in the finally block even if reading, filtering or writing throws.
        /// </summary>
        void IBlobStore.InsertDataPacket(
            RepId repId, DataPacket packet, IObjectTranslator translator, bool bCheckDataExists)
        {
            mStorageFiles.EnsureMinDiskFreeSpace();

            mLog.Debug("RemoveFilesData - Pending 'data exists' check");

            PacketFileReader reader = packet.GetReader();

            try
            {
                List<PacketFileReader.FileData> packetFileDataList = new List<PacketFileReader.FileData>();

                while (!reader.Eof())
                {
                    PacketFileReader.FileData fileData = reader.ReadFileData();

                    if (translator != null)
                        fileData.objId = translator.Translate(fileData.objId);

                    packetFileDataList.Add(fileData);
                }

                uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

                if (bCheckDataExists)
                {
                    packetFileDataList =
                        FileDataFilter.DiscardExistingData(
                            organizationId, repId, packetFileDataList, mBlobIndexCache);
                }

                BlobWriter.Write(
                    organizationId,
                    repId,
                    packetFileDataList,
                    mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                    mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId),
                    mStorageFiles);
            }
            finally
            {
                reader.CloseRead();
            }
        }

        /// <summary>
        /// Replaces each archived revision's data with a reference record. First the current blobs
        /// for every segment's revision id are deleted. Then one record per segment is written, and
        /// its payload is a serialized ExternalDataInfo built from the volume, comment, base file
        /// name, repository and revision. The segment number and last-segment flag are copied from
        /// the input, so a revision split over several segments keeps its full sequence.
        /// </summary>
        void IBlobStore.ArchiveData(RepId repId, ArchiveSegment[] segments, System.Guid volume, string comment, string baseFileName)
        {
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            BlobWriter.DeleteDataForObjectIds(
                GetRevIdsFromSegments(segments),
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));

            List<PacketFileReader.FileData> archiveFileData = new List<PacketFileReader.FileData>();

            foreach(ArchiveSegment segment in segments)
            {
                ExternalDataInfo externalDataInfo = ExternalDataInfo.Create(volume, comment, baseFileName, repId, segment.RevId);

                PacketFileReader.FileData archiveData = new PacketFileReader.FileData();

                archiveData.objId = (int)segment.RevId;
                archiveData.segment = segment.Segment;
                archiveData.bLastSegment = segment.bLast;
                // Every reference record gets the same compression value. Its Data is the
                // serialized reference, not file content.
                archiveData.compression = 0x100;
                archiveData.Data = externalDataInfo.ToByteArray();

                archiveFileData.Add(archiveData);
            }

            BlobWriter.Write(
                    organizationId,
                    repId,
                    archiveFileData,
                    mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                    mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId),
                    mStorageFiles);
        }

        /// <summary>
        /// Unlike RemoveFilesData, an empty array does not return early; the organization is still
        /// resolved and the writer is called with an empty set.
        /// </summary>
        void IBlobStore.UnarchiveData(RepId repId, long[] revIds)
        {
            HashSet<int> objectIds = new HashSet<int>();

            foreach (long lRevId in revIds)
            {
                int iRevId = (int)lRevId;
                objectIds.Add(iRevId);
            }
            uint organizationId = Organizations.GetOrganizationId(mGetOrganizationId);

            BlobWriter.DeleteDataForObjectIds(
                objectIds,
                mStorageFiles.GetRepositoryBlobIndexFile(organizationId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(organizationId, repId));
        }

        /// <summary>
        /// A revision that spans several segments is listed once; segments with RevId 7, 7 and 9
        /// yield {7, 9}.
        /// </summary>
        HashSet<int> GetRevIdsFromSegments(ArchiveSegment[] segments)
        {
            HashSet<int> revIds = new HashSet<int>();
            foreach (ArchiveSegment segment in segments)
            {
                revIds.Add((int)segment.RevId);
            }

            return revIds;
        }

        internal BlobStore(
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache,
            IGetOrganizationId getOrganizationId)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
            mGetOrganizationId = getOrganizationId;
        }

        IGetOrganizationId mGetOrganizationId;
        StorageFiles mStorageFiles;
        BlobIndexCache mBlobIndexCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

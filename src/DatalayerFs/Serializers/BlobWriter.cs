/*
 * Stores object data as blobs in numbered, append-only data files and records where each blob
 * went. WriteData appends each item, moving on to a new file when an item would exceed the file
 * size, and returns one global offset per item in input order. WriteIndexes then appends one
 * BlobIndex per item, pairing object, segment and type with that offset. UpdateIndexCache puts the
 * same pairs into the optional cache, keyed by DataRequest. Deletion removes index records and
 * cache entries for the given object ids and leaves the blob data files as they are.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers
{
    public static class BlobWriter
    {
        public static void Write(
            uint orgId,
            RepId repId,
            IList<ObjectData> data,
            IMemoryMappedStorageFile indexFile,
            Caches.ThreadSafeCache<DataRequest, long> indexCache,
            StorageFiles storageFiles)
        {
            // An empty list returns before any data or index file is touched.
            if (data.Count == 0)
                return;

            List<long> dataOffsets = WriteData<ObjectData>(
                orgId, repId, data, storageFiles, mObjectWriter);

            // dataOffsets[i] belongs to data[i], so the index and cache steps rely on WriteData
            // keeping the input order.
            WriteIndexes(data, dataOffsets, indexFile);

            // The cache is optional; with null, only the files are written.
            if (indexCache == null)
                return;

            UpdateIndexCache(data, dataOffsets, indexCache);
        }

        internal static void Write(
            uint orgId,
            RepId repId,
            List<PacketFileReader.FileData> data,
            IMemoryMappedStorageFile indexFile,
            Caches.ThreadSafeCache<DataRequest, long> indexCache,
            StorageFiles storageFiles)
        {
            if (data.Count == 0)
                return;

            List<long> dataOffsets = WriteData<PacketFileReader.FileData>(
                orgId, repId, data, storageFiles, mPacketWriter);

            WriteIndexes(data, dataOffsets, indexFile);

            if (indexCache == null)
                return;

            UpdateIndexCache(data, dataOffsets, indexCache);
        }

        public static void DeleteDataForObjectIds(
            HashSet<int> objIds,
            IMemoryMappedStorageFile indexFile,
            Caches.ThreadSafeCache<DataRequest, long> indexCache)
        {
            // These are positions of index records within the index file, and ObjectRemover
            // deletes those records; the blob bytes they pointed to stay in the data files.
            List<long> indexOffsets = BlobReader.ReadOffsetsFromIndexByObjectId(objIds, indexFile);
            ObjectRemover.DeleteMany(indexOffsets, indexFile);

            DeleteFromCache(objIds, indexCache);
        }

        internal static DataRequest BuildDataRequest(PacketFileReader.FileData fileData)
        {
            DataRequest request = new DataRequest();
            request.objId = fileData.objId;
            request.segment = fileData.segment;
            // Archived packet data is indexed as external data and everything else as regular
            // data, matching the Type that WriteIndexes stores.
            request.type = fileData.IsArchivedData() ?
                EnumDataType.enExternal : EnumDataType.enData;

            return request;
        }

        internal static void DeleteFromCache(
            HashSet<int> objIds,
            Caches.ThreadSafeCache<DataRequest, long> indexCache)
        {
            if (indexCache == null)
                return;

            var cacheKeys = indexCache.GetAllKeys();
            foreach (var key in cacheKeys)
            {
                // Keys with the Empty object id of -1 are skipped before the int cast and the set
                // lookup.
                if (key.objId == BlobIndex.Empty.ObjectId)
                    continue;

                if (objIds.Contains((int)key.objId))
                    indexCache.Remove(key);
            }
        }

        static List<long> WriteData<T>(
            uint orgId,
            RepId repId,
            IList<T> data,
            StorageFiles storageFiles,
            IDataWriter<T> dataWriter)
        {
            List<long> offsets = new List<long>(data.Count);

            // Writing resumes in the last numbered file. globalOffset is where that file starts in
            // the global offset space; for example, file 3 with a 1000-byte file size starts at
            // 3000.
            uint lastFileNumber = storageFiles.GetRepositoryBlobDataLastFileNumber(orgId, repId);
            uint fileNumber = lastFileNumber;

            var file = storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileNumber);
            long globalOffset = lastFileNumber * storageFiles.BlobDataFileSize;
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForAppend();

            try
            {
                for (int i = 0; i < data.Count; i++)
                {
                    T item = data[i];

                    // The size counts the 7-byte row header plus the payload, so a 150-byte
                    // payload needs 157 bytes.
                    int itemSize = BlobRow.StructFixedSize + dataWriter.GetDataSize(ref item);
                    // An item that would cross the file-size limit starts a new numbered file. An
                    // item larger than a whole file is written on its own, right after the header
                    // of an empty file.
                    while (writer.Position > LockedStorageFile.DATA_OFFSET &&
                        writer.Position + itemSize > storageFiles.BlobDataFileSize)
                    {
                        // The full file is committed and writer is cleared before switching files,
                        // so the catch block rolls back only the writer of the file still being
                        // filled.
                        file.CommitForAppend(writer);
                        writer = null;

                        file = storageFiles.GetRepositoryBlobDataFile(orgId, repId, ++fileNumber);
                        writer = file.AcquireBinaryWriterForAppend();

                        globalOffset = fileNumber * storageFiles.BlobDataFileSize;
                    }

                    // The stored offset is the file's global start plus the writer position. For
                    // example, position 900 in file 3 gives 3900, which BlobReader splits back
                    // into file 3 and position 900.
                    offsets.Add(globalOffset + writer.Position);
                    dataWriter.Write(ref item, writer);
                }

                file.CommitForAppend(writer);

                // The last file number is saved only after the final commit, so later writes
                // resume in the file where this batch ended.
                if (lastFileNumber != fileNumber)
                    storageFiles.UpdateRepositoryBlobDataLastFileNumber(orgId, repId, fileNumber);
            }
            catch
            {
                if (writer != null)
                    file.RollbackForAppend(writer);

                throw;
            }

            return offsets;
        }

        static unsafe void WriteIndexes(
            IList<ObjectData> data,
            List<long> dataOffsets,
            IMemoryMappedStorageFile indexFile)
        {
            // One contiguous block is reserved for all records; for example, 10 items take 210
            // bytes.
            int writeSize = data.Count * BlobIndex.StructSize;
            long position;
            byte * ptrIndexes = indexFile.AcquireAppendPointer(writeSize, out position);

            try
            {
                // Records are written back to back by advancing a typed pointer, one per item, in
                // the same order as dataOffsets.
                BlobIndex * blobIndex = (BlobIndex*)(ptrIndexes + position);

                BlobIndex index = new BlobIndex();
                for (int i = 0; i < data.Count; i++)
                {
                    ObjectData objData = data[i];
                    index.ObjectId = (int)objData.FIdObject;
                    index.Segment = (long)objData.Segment;
                    index.Type = (byte)objData.DataType;
                    index.Offset = dataOffsets[i];
                    *blobIndex = index;
                    blobIndex++;
                }
            }
            catch
            {
                // Releasing with size zero keeps a partly written batch from being committed.
                writeSize = 0;
                throw;
            }
            finally
            {
                indexFile.ReleaseAppendPointer(writeSize);
            }
        }

        static unsafe void WriteIndexes(
            List<PacketFileReader.FileData> data,
            List<long> dataOffsets,
            IMemoryMappedStorageFile indexFile)
        {
            int writeSize = data.Count * BlobIndex.StructSize;
            long position;
            byte * ptrIndexes = indexFile.AcquireAppendPointer(writeSize, out position);

            try
            {
                BlobIndex * blobIndex = (BlobIndex*)(ptrIndexes + position);

                BlobIndex index = new BlobIndex();
                for (int i = 0; i < data.Count; i++)
                {
                    PacketFileReader.FileData fileData = data[i];
                    index.ObjectId = (int)fileData.objId;
                    index.Segment = (long)fileData.segment;
                    index.Offset = dataOffsets[i];
                    index.Type = fileData.IsArchivedData() ?
                        (byte)EnumDataType.enExternal : (byte)EnumDataType.enData;
                    *blobIndex = index;
                    blobIndex++;
                }
            }
            catch
            {
                writeSize = 0;
                throw;
            }
            finally
            {
                indexFile.ReleaseAppendPointer(writeSize);
            }
        }

        static unsafe void UpdateIndex(long indexFileOffset, long newDataOffset, IMemoryMappedStorageFile indexFile)
        {
            byte * ptr = indexFile.AcquireEditPointer();
            try
            {
                long* pDataOffset = (long*)(ptr + indexFileOffset);
                *pDataOffset = newDataOffset;
            }
            finally
            {
                indexFile.ReleaseEditPointer();
            }
        }

        static void UpdateIndexCache(
            IList<ObjectData> data,
            List<long> offsets,
            Caches.ThreadSafeCache<DataRequest, long> indexCache)
        {
            // Capacity is made sure of once for the whole batch, before the Set calls.
            indexCache.EnsureCapacityForAdding(offsets.Count);

            for (int i = 0; i < data.Count; i++)
            {
                DataRequest request = BuildDataRequest(data[i]);

                indexCache.Set(request, offsets[i]);
            }
        }

        static DataRequest BuildDataRequest(ObjectData fileData)
        {
            DataRequest request = new DataRequest();
            request.objId = fileData.FIdObject;
            request.segment = fileData.Segment;
            // The cache key's type is mapped through RevisionDataTypeConverter, while WriteIndexes
            // stores the raw DataType byte.
            request.type = RevisionDataTypeConverter.GetEnumDataType(fileData.DataType);
            return request;
        }

        static void UpdateIndexCache(
            List<PacketFileReader.FileData> data,
            List<long> offsets,
            Caches.ThreadSafeCache<DataRequest, long> indexCache)
        {
            for (int i = 0; i < data.Count; i++)
            {
                DataRequest request = BuildDataRequest(data[i]);

                indexCache.Set(request, offsets[i]);
            }
        }

        /// <summary>
        /// Writes each ObjectData as the row header followed by its payload. The length comes from
        /// DataLen when it is not -1, else from the array length, else it is zero; the same rule
        /// sizes the item when deciding whether to move to a new file.
        /// </summary>
        class ObjectDataWriter : IDataWriter<ObjectData>
        {
            int IDataWriter<ObjectData>.GetDataSize(ref ObjectData data)
            {
                return GetDataSize(data);
            }

            void IDataWriter<ObjectData>.Write(ref ObjectData data, PlasticBinaryWriter writer)
            {
                writer.WriteInt16(data.CompressionType);
                writer.WriteBool(data.bLast);

                int dataSize = GetDataSize(data);
                writer.WriteInt32(dataSize);

                // A zero length leaves only the 7-byte header, which BlobReader reads back with an
                // empty Data array.
                if (dataSize == 0)
                    return;

                writer.WriteBytes(data.Data, 0, dataSize);
            }

            static int GetDataSize(ObjectData data)
            {
                if (data.DataLen != -1)
                    return data.DataLen;

                if (data.Data != null)
                    return data.Data.Length;

                return 0;
            }
        }

        /// <summary>
        /// Packet data always uses its whole Data array as the payload; the array is dereferenced
        /// for its length both here and when sizing.
        /// </summary>
        class PacketDataWriter : IDataWriter<PacketFileReader.FileData>
        {
            int IDataWriter<PacketFileReader.FileData>.GetDataSize(ref PacketFileReader.FileData data)
            {
                return data.Data.Length;
            }

            void IDataWriter<PacketFileReader.FileData>.Write(ref PacketFileReader.FileData data, PlasticBinaryWriter writer)
            {
                writer.WriteInt16(data.compression);
                writer.WriteBool(data.bLastSegment);

                int dataSize = data.Data.Length;
                writer.WriteInt32(dataSize);

                if (dataSize == 0)
                    return;

                writer.WriteBytes(data.Data);
            }
        }

        /// <summary>
        /// Lets WriteData size and write either input type in a single loop. GetDataSize must
        /// return the byte count that Write emits after the header, or the move to a new file and
        /// the returned offsets come out wrong.
        /// </summary>
        interface IDataWriter<T>
        {
            int GetDataSize(ref T data);
            void Write(ref T data, PlasticBinaryWriter writer);
        }

        static ObjectDataWriter mObjectWriter = new ObjectDataWriter();
        static PacketDataWriter mPacketWriter = new PacketDataWriter();

		static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

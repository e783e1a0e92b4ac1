/*
 * Reads blob rows from numbered blob data files and scans the blob index file. A blob offset is
 * global across files: dividing it by the configured file size picks the file, and the remainder
 * is the position inside that file. A single read opens one file. Batch reads first group offsets
 * by file, so each file's reader is acquired once and all of that file's blobs are read before it
 * is released. Each blob is a 7-byte header of compression, last flag and length, followed by the
 * data bytes.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    public static class BlobReader
    {
        internal static Dictionary<long, BlobRow> ReadBlobsIndexedByOffset(
            uint orgId,
            RepId repId,
            List<long> offsets,
            StorageFiles storageFiles)
        {
            // Offsets of -1 are dropped during grouping, so they get no entry in the returned
            // dictionary.
            Dictionary<uint, List<long>> offsetsByFile = GroupByFileNumber(offsets,
                storageFiles.BlobDataFileSize);

            var result = new Dictionary<long, BlobRow>(offsets.Count);

            foreach (var entry in offsetsByFile)
            {
                ReadBlobs(orgId, repId, entry.Key, entry.Value, storageFiles, result);
            }

            return result;
        }

        public static BlobRow ReadBlob(
            uint orgId,
            RepId repId,
            long offset,
            StorageFiles storageFiles)
        {
            // An offset of -1 returns BlobRow.Empty without opening any file.
            if (offset == -1)
                return BlobRow.Empty;

            uint fileNumber = GetFileNumber(offset, storageFiles.BlobDataFileSize);
            var file = storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileNumber);

            long fileSize;
            var reader = file.AcquireBinaryReader(out fileSize);
            try
            {
                BlobRow result = new BlobRow();
                ReadBlob(reader, GetFileOffset(offset, storageFiles.BlobDataFileSize), ref result);
                return result;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        internal static uint GetFileNumber(
            long dataOffset,
            long fileSize)
        {
            // Example: with a file size of 1000, global offset 2350 falls in file 2 (2350 / 1000)
            // at position 350 (2350 % 1000).
            return (uint)(dataOffset / fileSize);
        }

        internal static long GetFileOffset(
            long dataOffset,
            long fileSize)
        {
            return dataOffset % fileSize;
        }

        internal static void ReadBufferedBlob(
            PlasticBinaryReader reader,
            long relativeOffset,
            ref BlobRow data)
        {
            // Unlike the private ReadBlob, this fills the Data array the caller has already set on
            // the row instead of replacing it.
            reader.Seek(relativeOffset, System.IO.SeekOrigin.Begin);
            ReadBlobFields(reader, ref data);

            if (data.Length == 0)
                return;

            reader.ReadBytes(data.Data, 0, data.Length);
        }

        internal static unsafe List<long> ReadOffsetsFromIndexByObjectId(
            HashSet<int> objIds,
            IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte * ptrFile = file.AcquireReadPointer(out fileSize);
            try
            {
                List<long> result = new List<long>();

                // Records start right after the file header. The returned values are byte
                // positions of matching index records, not data offsets, which is the form
                // DeleteDataForObjectIds needs to remove those records.
                const long firstIndex = FileHeader.StructSize;
                for (long index = firstIndex; index < fileSize; index += BlobIndex.StructSize)
                {
                    BlobIndex * scannedIndex = (BlobIndex*)(ptrFile + index);
                    if (objIds.Contains(scannedIndex->ObjectId))
                        result.Add(index);
                }
                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        static void ReadBlobs(
            uint orgId,
            RepId repId,
            uint fileNumber,
            List<long> offsets,
            StorageFiles storageFiles,
            Dictionary<long, BlobRow> indexedBlobsByOffset)
        {
            var file = storageFiles.GetRepositoryBlobDataFile(orgId, repId, fileNumber);

            long fileSize;
            var reader = file.AcquireBinaryReader(out fileSize);
            try
            {
                // One row is reused for every offset. Because BlobRow is a struct, each dictionary
                // assignment stores a copy, and ReadBlob sets Data again on each pass.
                BlobRow blobData = new BlobRow();
                foreach (long offset in offsets)
                {
                    ReadBlob(reader, GetFileOffset(offset, storageFiles.BlobDataFileSize), ref blobData);
                    indexedBlobsByOffset[offset] = blobData;
                }
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        static void ReadBlob(
            PlasticBinaryReader reader,
            long relativeOffset,
            ref BlobRow data)
        {
            reader.Seek(relativeOffset, System.IO.SeekOrigin.Begin);
            ReadBlobFields(reader, ref data);

            if (data.Length == 0)
            {
                // All zero-length rows share this one static empty array.
                data.Data = mEmptyBuffer;
                return;
            }

            data.Data = reader.ReadBytes(data.Length);
        }

        static void ReadBlobFields(PlasticBinaryReader reader, ref BlobRow data)
        {
            // The field order must match what BlobWriter's data writers emit: a 2-byte
            // compression, a 1-byte last flag, then a 4-byte length.
            data.Compression = reader.ReadInt16();
            data.IsLast = reader.ReadBoolean();
            data.Length = reader.ReadInt32();
        }

        static Dictionary<uint, List<long>> GroupByFileNumber(
            List<long> dataOffsets,
            long fileSize)
        {
            Dictionary<uint, List<long>> result = new Dictionary<uint, List<long>>();

            foreach (long dataOffset in dataOffsets)
            {
                if (dataOffset == -1)
                    continue;

                uint fileNumber = GetFileNumber(dataOffset, fileSize);

                List<long> fileOffsets;
                if (!result.TryGetValue(fileNumber, out fileOffsets))
                {
                    fileOffsets = new List<long>();
                    result[fileNumber] = fileOffsets;
                }

                fileOffsets.Add(dataOffset);
            }

            return result;
        }

        static byte[] mEmptyBuffer = new byte[0];
    }
}

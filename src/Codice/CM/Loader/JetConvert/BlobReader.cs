/*
 * Scans a blob index file of fixed-size records through a memory-mapped read pointer and returns
 * its entries, either all of them or only those whose ObjectId is in a given set. It then groups
 * entries by the blob data file that holds them. Both scanners skip a HEADER_SIZE header, step
 * BLOB_INDEX_SIZE bytes per record, read each slot as a BlobIndex and release the pointer in
 * finally. GroupByFileNumber takes their output and the data file size and yields per-file lists
 * for the dumping code.
 */
using System.Collections.Generic;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    internal static class BlobReader
    {
        /// <summary>
        /// Keeps an entry only when its ObjectId is in objIds. Entries come out in file order, and
        /// an ObjectId that appears in several records yields one entry per record.
        /// </summary>
        internal static unsafe List<BlobIndex> ReadOffsetsFromIndexByObjectId(
            HashSet<int> objIds,
            IMemoryMappedStorageFile file)
        {
            long length;
            byte* bytePtr = file.AcquireReadPointer(out length);
            try
            {
                List<BlobIndex> result = new List<BlobIndex>();

                long position = HEADER_SIZE;
                while (position < length)
                {
                    BlobIndex index = *(BlobIndex*)(bytePtr + position);

                    if (objIds.Contains(index.ObjectId))
                        result.Add(index);

                    position = position + BLOB_INDEX_SIZE;
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe List<BlobIndex> ReadAll(
            IMemoryMappedStorageFile file)
        {
            long length;
            byte* bytePtr = file.AcquireReadPointer(out length);

            try
            {
                List<BlobIndex> result = new List<BlobIndex>();

                long position = HEADER_SIZE;

                while (position < length)
                {
                    BlobIndex index = *(BlobIndex*)(bytePtr + position);

                    result.Add(index);

                    position = position + BLOB_INDEX_SIZE;
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Offsets are treated as running across all data files, so dividing by fileSize picks the
        /// file: with fileSize 1000, offsets 0, 999, 1500 and 2500 go to files 0, 0, 1 and 2.
        /// Entries at EMPTY_BLOB_OFFSET are dropped, and an empty input gives an empty dictionary.
        /// </summary>
        internal static Dictionary<uint, List<BlobIndex>> GroupByFileNumber(
            List<BlobIndex> blobIndexes,
            long fileSize)
        {
            Dictionary<uint, List<BlobIndex>> result = 
                new Dictionary<uint, List<BlobIndex>>();

            foreach (BlobIndex blobIndex in blobIndexes)
            {
                if (blobIndex.Offset == EMPTY_BLOB_OFFSET)
                    continue;

                uint fileNumber = GetFileNumber(blobIndex.Offset, fileSize);

                List<BlobIndex> blobIndexPerFile;
                if (!result.TryGetValue(fileNumber, out blobIndexPerFile))
                {
                    blobIndexPerFile = new List<BlobIndex>();
                    result[fileNumber] = blobIndexPerFile;
                }
                blobIndexPerFile.Add(blobIndex);
            }

            return result;
        }

        static uint GetFileNumber(long dataOffset, long fileSize)
        {
            return (uint)(dataOffset / fileSize);
        }

        const long HEADER_SIZE = 10;
        const long BLOB_INDEX_SIZE = 21;
        const long EMPTY_BLOB_OFFSET = -1;
    }
}

/*
 * Reads fixed-size blob index rows straight out of a memory-mapped file and stores each one as a
 * map from a DataRequest (object id, segment, data type) to an offset. FillIndexCache loads a
 * whole file from just past its header. UpdateCache is also called by BlobIndexUpdateLoader to
 * read only the tail of the file.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data;
using Codice.Utils;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal static class BlobIndexLoader
    {
        internal static unsafe void FillIndexCache(
            IMemoryMappedStorageFile file,
            Dictionary<DataRequest, long> cache)
        {
            long fileLength;
            byte* pData = file.AcquireReadPointer(out fileLength);
            // The read pointer is given back in finally, even if loading a row throws.
            try
            {
                UpdateCache(pData, HEADER_SIZE, fileLength, cache);
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe void UpdateCache(
            byte* pData,
            long startOffset,
            long length,
            Dictionary<DataRequest, long> cache)
        {
            // Room is reserved for the number of whole rows: for example, a 73-byte file read from
            // offset 10 gives (73-10)/21 = 3 rows, at offsets 10, 31 and 52.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace((int)((length - startOffset) / BLOB_INDEX_SIZE), cache);
            for (long offset = startOffset; offset < length; offset += BLOB_INDEX_SIZE)
            {
                BlobIndex index = *((BlobIndex*)(pData + offset));
                // Rows whose object id is -1 are skipped and add nothing to the cache.
                if (index.ObjectId == -1)
                    continue;
                // A later row for the same request replaces the earlier offset.
                cache[BuildDataRequest(ref index)] = index.Offset;
            }
        }

        private static DataRequest BuildDataRequest(ref BlobIndex index)
        {
            DataRequest request = new DataRequest();
            request.objId = index.ObjectId;
            request.segment = (ulong)index.Segment;
            request.type = RevisionDataTypeConverter.GetEnumDataType(
                (RevisionDataType)index.Type);
            return request;
        }

        private const long HEADER_SIZE = 10;
        private const long BLOB_INDEX_SIZE = 21;
    }
}

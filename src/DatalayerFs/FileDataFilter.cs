/*
 * Filters a batch of file data down to the entries whose data request is not yet in the
 * repository's blob index cache, keeping their original order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using static Codice.CM.Common.Serialization.PacketFileReader;

using DatalayerFs.Serializers;
using DatalayerFs.Caches;

namespace DatalayerFs
{
    internal class FileDataFilter
    {
        internal static List<FileData> DiscardExistingData(
            uint orgId,
            RepId repId,
            List<FileData> data,
            BlobIndexCache blobIndexCache)
        {
            // An empty input is returned as the same list instance; otherwise a new list is built.
            if (data.Count == 0)
                return data;

            ThreadSafeCache<Codice.CM.Data.DataRequest, long> cache =
                blobIndexCache.GetRepositoryCache(orgId, repId);

            var result = new List<FileData>();

            foreach (FileData fileData in data)
            {
                if (cache.Contains(BlobWriter.BuildDataRequest(fileData)))
                    continue;

                result.Add(fileData);
            }

            return result;
        }
    }
}

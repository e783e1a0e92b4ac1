using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Comments are stored as UTF-8 blobs of the commented object (segment 0) and found through
    /// the blob index.
    /// </summary>
    public static class CommentReader
    {
        /// <summary>
        /// Returns one comment per id, in the same order; an object without comment gives an
        /// empty string.
        /// </summary>
        public static List<string> ReadComments(
            uint orgId,
            RepId repId,
            List<int> objIds,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            StorageFiles storageFiles)
        {
            List<string> result = new List<string>(objIds.Count);

            foreach (int objId in objIds)
            {
                long offset;
                if (!blobIndexCache.TryGet(BuildDataRequest(objId), out offset))
                {
                    result.Add(string.Empty);
                    continue;
                }

                result.Add(ReadComment(orgId, repId, offset, storageFiles));
            }

            return result;
        }

        public static string ReadComment(uint orgId, RepId repId, long offset, StorageFiles storageFiles)
        {
            BlobRow blob = BlobReader.ReadBlob(orgId, repId, offset, storageFiles);

            if (BlobRow.IsEmpty(blob) || blob.Data == null)
                return string.Empty;

            return Encoding.UTF8.GetString(blob.Data, 0, blob.Length);
        }

        public static DataRequest BuildDataRequest(int objId)
        {
            DataRequest request = new DataRequest();
            request.objId = objId;
            request.segment = 0;
            request.type = EnumDataType.enData;
            return request;
        }
    }
}

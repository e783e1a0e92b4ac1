/*
 * Stores comments as single-segment UTF-8 blobs keyed by the commented object's id, writing and
 * deleting them through BlobWriter, which works on the blob index file and its cache. Updating a
 * comment deletes the object's index entry first and then writes the new text as a fresh blob.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes comments as UTF-8 blobs of the commented object; see CommentReader.
    /// </summary>
    public static class CommentWriter
    {
        public static void WriteComments(
            uint orgId,
            RepId repId,
            List<int> objIds,
            List<string> comments,
            IMemoryMappedStorageFile blobIndexFile,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            StorageFiles storageFiles)
        {
            List<ObjectData> data = new List<ObjectData>(objIds.Count);

            // objIds and comments are read at the same index, so comments needs at least as many
            // entries as objIds.
            for (int i = 0; i < objIds.Count; i++)
            {
                ObjectData comment = new ObjectData();
                comment.FIdObject = objIds[i];
                // Segment 0 with bLast set makes each comment one whole blob, under the same
                // request CommentReader.BuildDataRequest looks up.
                comment.Segment = 0;
                comment.DataType = RevisionDataType.DataInDB;
                comment.CompressionType = 0;
                comment.bLast = true;
                // A null comment string makes Encoding.UTF8.GetBytes throw.
                comment.Data = Encoding.UTF8.GetBytes(comments[i]);
                data.Add(comment);
            }

            BlobWriter.Write(orgId, repId, data, blobIndexFile, blobIndexCache, storageFiles);
        }

        /// <summary>
        /// The old text stays in the blob files; only the index points to the new one.
        /// </summary>
        public static void UpdateComment(
            uint orgId,
            RepId repId,
            int objId,
            string newComment,
            IMemoryMappedStorageFile blobIndexFile,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            StorageFiles storageFiles)
        {
            DeleteComment(objId, blobIndexFile, blobIndexCache);

            // With no new text, the object is left without a comment, which CommentReader reads
            // back as an empty string.
            if (string.IsNullOrEmpty(newComment))
                return;

            WriteComments(orgId, repId, new List<int> { objId }, new List<string> { newComment },
                blobIndexFile, blobIndexCache, storageFiles);
        }

        public static void DeleteComment(
            int objId,
            IMemoryMappedStorageFile blobIndexFile,
            ThreadSafeCache<DataRequest, long> blobIndexCache)
        {
            DeleteComments(new HashSet<int> { objId }, blobIndexFile, blobIndexCache);
        }

        public static void DeleteComments(
            HashSet<int> objIds,
            IMemoryMappedStorageFile blobIndexFile,
            ThreadSafeCache<DataRequest, long> blobIndexCache)
        {
            // An empty set skips the call to BlobWriter.
            if (objIds.Count == 0)
                return;

            BlobWriter.DeleteDataForObjectIds(objIds, blobIndexFile, blobIndexCache);
        }
    }
}

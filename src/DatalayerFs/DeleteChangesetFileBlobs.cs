/*
 * Removes the stored blobs of a set of file revisions after a changeset is deleted: it reads their
 * offsets from the repository's memory-mapped blob index file, drops the revision ids from the
 * repository's blob index cache, and then deletes the objects at those offsets.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;
using DatalayerFs.Serializers;
using DatalayerFs.Caches;

namespace DatalayerFs
{
    internal class DeleteChangesetFileBlobs : IDeleteChangesetFileBlobs
    {
        internal DeleteChangesetFileBlobs(
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        void IDeleteChangesetFileBlobs.TryDelete(
            uint orgId,
            RepId repId,
            HashSet<int> fileRevIds,
            int csetId)
        {
            // An empty set returns before the index file is fetched.
            if (fileRevIds.Count == 0)
                return;

            try
            {
                IMemoryMappedStorageFile storageFile =
                    mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId);

                List<long> offsets = BlobReader.ReadOffsetsFromIndexByObjectId(
                    fileRevIds, storageFile);

                BlobWriter.DeleteFromCache(fileRevIds,
                    mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

                ObjectRemover.DeleteMany(offsets, storageFile);
            }
            catch (Exception ex)
            {
                // Any failure is logged at info level and swallowed, so the exception does not
                // reach the caller.
                mLog.InfoFormat("Blobs cannot be deleted when the changeset {0} was deleted. Error:{1}",
                    csetId, ex.Message);
            }
        }

        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;

        private static readonly ILog mLog =
            LogManager.GetLogger("datalayerfs");
    }
}

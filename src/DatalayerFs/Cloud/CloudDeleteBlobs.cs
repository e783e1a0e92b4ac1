/*
 * Deletes revision blobs for an organization's repository from the write cache, cloud storage and
 * read cache. DeleteFiles removes the matching write-cache files, asks the cloud deleter to remove
 * the revisions, subtracts the bytes it reports from ServerPartialUsage and then removes them from
 * the read cache. DeleteArchiveSegments handles single segments in the two local caches only. A
 * failed write-cache delete is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    static class CloudDeleteBlobs
    {
        internal static void DeleteFiles(
            uint orgId,
            RepId repId,
            HashSet<long> revIds,
            string writeCachePath,
            IDeleteFromCloud deleteFromCloud,
            Proxy readCache,
            string organizationName)
        {
            string organizationFolder = OrganizationFolder.Get(orgId);

            DeleteRevisionsFromWriteCache(
                CacheRepositoryPath.Get(organizationFolder, repId, writeCachePath), revIds);

            // Usage is reduced by the byte count the cloud deleter returns, not by the sizes of
            // the write-cache files.
            ulong bytes = deleteFromCloud.Revisions(orgId, repId, revIds);

            Codice.CM.Server.Cloud.ServerPartialUsage.RemoveDataBytes(organizationName, repId, bytes);

            readCache.DeleteRevisions(organizationFolder, repId, revIds);
        }

        internal static void DeleteArchiveSegments(
            RepId repId, ArchiveSegment[] segments, string repFolder, string organizationFolder,
            Proxy readCache)
        {
            // Segments are removed only from the write and read caches here; the cloud is not
            // asked to delete them.
            foreach (ArchiveSegment segment in segments)
            {
                DeleteSegmentFromWriteCache(repFolder, segment.RevId, segment.Segment);
                readCache.DeleteData(organizationFolder, repId, segment.RevId, segment.Segment);
            }
        }

        private static void DeleteSegmentFromWriteCache(string repFolder, long revId, ulong segment)
        {
            string filePath = CacheRevisionPath.GetFullPathToRead(repFolder, revId, segment);

            if (!File.Exists(filePath))
                return;

            TryDeleteFileFromWriteCache(filePath);
        }

        static void DeleteRevisionsFromWriteCache(string repFolder, HashSet<long> revIds)
        {
            List<string> files = FindCacheRevisionFiles.Find(repFolder, revIds);

            foreach (string file in files)
                TryDeleteFileFromWriteCache(file);
        }

        /// <summary>
        /// A failed delete is only logged as a warning, so the remaining files are still attempted.
        /// </summary>
        static void TryDeleteFileFromWriteCache(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Cannot delete file '{0}' from write cache. Error: {1}", file, e.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }

    class CloudDeleteChangesetFileBlobs : IDeleteChangesetFileBlobs
    {
        internal CloudDeleteChangesetFileBlobs(string writeCachePath, IDeleteFromCloud deleteFormCloud, Proxy readCache)
        {
            mWriteCachePath = writeCachePath;
            mDeleteFormCloud = deleteFormCloud;
            mReadCache = readCache;
        }

        /// <summary>
        /// Deletes a changeset's file revision blobs through DeleteFiles; any failure is logged and
        /// not thrown.
        /// </summary>
        void IDeleteChangesetFileBlobs.TryDelete(uint orgId, RepId repId, HashSet<int> fileRevIds, int csetId)
        {
            if (fileRevIds.Count == 0)
                return;

            try
            {
                HashSet<long> revIds = new HashSet<long>();

                // Widens the int revision ids to long, the type DeleteFiles expects.
                foreach (int revId in fileRevIds)
                    revIds.Add(revId);

                // The organization id is the one passed in, while the name used for usage comes
                // from the current context.
                CloudDeleteBlobs.DeleteFiles(
                    orgId, repId, revIds, mWriteCachePath,
                    mDeleteFormCloud, mReadCache, OrganizationContext.GetCurrentOrganization());
            }
            catch (Exception e)
            {
                mLog.InfoFormat("Blobs cannot be deleted when the changeset {0} was deleted. Error:{1}",
                    csetId, e.Message);
            }
        }

        readonly string mWriteCachePath;
        readonly IDeleteFromCloud mDeleteFormCloud;
        readonly Proxy mReadCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

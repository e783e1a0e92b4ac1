/*
 * Answers blob queries for a repository by looking in a local write cache, then in the read cache
 * (the Proxy), and finally in cloud storage. Existence checks go through GetExistingRevisions,
 * which narrows the list of pending ids at each tier, so only ids not found so far reach the next
 * tier. Data reads pass the requests, minus external ones, to the read cache's ReadData together
 * with a DownloadDataFromServer. On a read-cache miss, that helper first copies blobs from the
 * write cache into the read cache and downloads only what is left from the cloud. Results come
 * back through a Proxy.ISaveResult, either a packet builder or a SaveObjectDataInfosResult that
 * collects ObjectDataInfo entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DataRequest = Codice.CM.Data.DataRequest;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Implements IBlobQuery over the three cache tiers. All of its fields are readonly, and each
    /// call builds its own download and result helpers.
    /// </summary>
    class CloudBlobQuery : IBlobQuery
    {
        internal CloudBlobQuery(
            Proxy readCache,
            IExistOnCloud existOnCloud,
            IDownloadFromCloud downloadFromCloud,
            IGetOrganizationId getOrganizationId,
            ChildItemIndexCache childItemIndexCache,
            string writeCachePath)
        {
            mWriteCachePath = writeCachePath;
            mExistOnCloud = existOnCloud;
            mDownloadFromCloud = downloadFromCloud;
            mGetOrganizationId = getOrganizationId;
            mReadCache = readCache;
            mChildItemIndexCache = childItemIndexCache;
        }

        /// <summary>
        /// Answers only from the organization's child item index cache, never from disk or cloud,
        /// with the object id cast to int as the key.
        /// </summary>
        bool IBlobQuery.ExistsDirectoryChildren(RepId repId, long objId)
        {
            ThreadSafeCache<int, long> repCache = mChildItemIndexCache.GetRepositoryCache(
                Organizations.GetOrganizationId(mGetOrganizationId), repId);

            return repCache.Contains((int)objId);
        }

        HashSet<DataObjIdPlusSegment> IBlobQuery.GetExistingFileData(
            RepId repId,
            IList<long> revIds,
            IList<ulong> segments)
        {
            // Returns early without resolving the organization, so an empty call never reaches any
            // cache.
            if (revIds.Count == 0)
                return new HashSet<DataObjIdPlusSegment>();

            List<DataObjIdPlusSegment> requests = new List<DataObjIdPlusSegment>(
                revIds.Count);

            // revIds[i] is paired with segments[i] by index, so segments must have at least as
            // many entries as revIds.
            for (int i = 0; i < revIds.Count; i++)
                requests.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            // The existence check across write cache, read cache and cloud is delegated to
            // ExistingFileData.Get, which gets both cache roots and the cloud checker.
            return ExistingFileData.Get(
                orgId,
                repId,
                requests,
                mWriteCachePath,
                mReadCache.BasePath,
                mExistOnCloud);
        }

        bool IBlobQuery.IsAnyChangesetRevisionDataMissing(
            RepId repId,
            long csetId,
            List<RevisionInfo> revs)
        {
            // Even when there are no revisions to check, we don't return TRUE
            // to be compatible with the behaviour of the regular query server.
            if (revs.Count == 0)
                return false;

            // Only revisions with a positive size and a nonzero type are checked; the rest can
            // never count as missing. If every revision is filtered out, revIds is empty, an empty
            // set is a superset of it, and the method returns false.
            List<long> revIds = revs
                .Where(rev => rev.Size > 0 && rev.Type != 0)
                .Select(rev => rev.Id)
                .ToList();

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            HashSet<long> existing = GetExistingRevisions(
                orgId, repId, revIds, mWriteCachePath, mReadCache.BasePath, mExistOnCloud);

            // True when at least one checked id was found in none of the three tiers.
            return !existing.IsSupersetOf(revIds);
        }

        List<long> IBlobQuery.GetRevisionIdsWithData(
            RepId repId,
            ICollection<long> revIdsToCheck)
        {
            if (revIdsToCheck.Count == 0)
                return new List<long>(0);

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            // The result follows the HashSet's enumeration order, not the order of revIdsToCheck.
            return new List<long>(
                GetExistingRevisions(
                    orgId, repId, revIdsToCheck, mWriteCachePath, mReadCache.BasePath, mExistOnCloud));
        }

        /// <summary>
        /// Fills a list of ObjectDataInfo in the order the read cache reports results to
        /// SaveObjectDataInfosResult, which adds a null entry for each blob it cannot supply.
        /// </summary>
        IList<ObjectDataInfo> IBlobQuery.GetDataForObjects(
            RepId repId,
            IList<DataRequest> requests)
        {
            if (requests.Count == 0)
                return new List<ObjectDataInfo>(0);

            // External requests are dropped here, so they produce no entry in the result at all.
            List<DataObjIdPlusSegment> readCacheRequests = BuildReadCacheRequests(requests);

            // This download helper is built per call and handed to the read cache for the blobs it
            // lacks.
            Proxy.IDownloadDataFromServer download = new DownloadDataFromServer(
                mWriteCachePath, mDownloadFromCloud);
            SaveObjectDataInfosResult saveObjectDataResult = new SaveObjectDataInfosResult(
                requests.Count);

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            mReadCache.ReadData(
                OrganizationFolder.Get(orgId),
                repId,
                readCacheRequests,
                download,
                saveObjectDataResult);

            // Returns the collector's own list instance.
            return saveObjectDataResult.GetDataForObjects();
        }

        /// <summary>
        /// Same flow as GetDataForObjects, but the results are written into packetBuilder through
        /// ProxySavePackageResult instead of being collected.
        /// </summary>
        void IBlobQuery.ReadDataForObjects(
            RepId repId,
            IList<DataRequest> requests,
            DataPacketBuilder packetBuilder)
        {
            if (requests.Count == 0)
                return;

            List<DataObjIdPlusSegment> readCacheRequests = BuildReadCacheRequests(requests);

            Proxy.IDownloadDataFromServer download = new DownloadDataFromServer(
                mWriteCachePath, mDownloadFromCloud);
            Proxy.ISaveResult saveResult = new ProxySavePackageResult(packetBuilder);

            uint orgId = Organizations.GetOrganizationId(mGetOrganizationId);

            mReadCache.ReadData(
                OrganizationFolder.Get(orgId),
                repId,
                readCacheRequests,
                download,
                saveResult);
        }

        /// <summary>
        /// Checks the tiers in order and only passes on ids not yet found. Example: for revIds
        /// {1,2,3}, if the write cache has 1, the read cache is asked for {2,3}; if it has 2, only
        /// {3} goes to the cloud. The set returned by the first ExistOnCache call is extended in
        /// place and returned.
        /// </summary>
        static HashSet<long> GetExistingRevisions(
            uint orgId,
            RepId repId,
            ICollection<long> revIds,
            string writeCachePath,
            string readCachePath,
            IExistOnCloud existOnCloud)
        {
            string organizationFolder = OrganizationFolder.Get(orgId);

            string writeCacheRepoPath = CacheRepositoryPath.Get(
                organizationFolder, repId, writeCachePath);

            HashSet<long> existing = ExistOnCache.GetExistingRevisions(
                writeCacheRepoPath, revIds);

            List<long> pending = GetPendingRevIdsToCheck(revIds, existing);

            // Stops before the read cache once every id is found in the write cache.
            if (pending.Count == 0)
                return existing;

            string readCacheRepoPath = CacheRepositoryPath.Get(
                organizationFolder, repId, readCachePath);

            existing.UnionWith(ExistOnCache.GetExistingRevisions(
                readCacheRepoPath, pending));

            pending = GetPendingRevIdsToCheck(revIds, existing);

            // Skips the cloud query when the two local caches already hold every id.
            if (pending.Count == 0)
                return existing;

            existing.UnionWith(existOnCloud.GetExistingRevisions(
                orgId, repId, pending));

            return existing;
        }

        /// <summary>
        /// Keeps revIds' order, and keeps duplicates too, for every id absent from existing.
        /// </summary>
        static List<long> GetPendingRevIdsToCheck(
            ICollection<long> revIds, HashSet<long> existing)
        {
            List<long> result = new List<long>(revIds.Count - existing.Count);

            foreach (long revId in revIds)
            {
                if (!existing.Contains(revId))
                    result.Add(revId);
            }

            return result;
        }

        /// <summary>
        /// Converts data requests into id and segment pairs, skipping external ones, so the output
        /// can be shorter than the input.
        /// </summary>
        static List<DataObjIdPlusSegment> BuildReadCacheRequests(
            IList<DataRequest> requests)
        {
            List<DataObjIdPlusSegment> readCacheRequests =
                new List<DataObjIdPlusSegment>(requests.Count);

            foreach (DataRequest request in requests)
            {
                if (request.type == EnumDataType.enExternal)
                    continue;

                readCacheRequests.Add(new DataObjIdPlusSegment(request.objId, request.segment));
            }

            return readCacheRequests;
        }

        /// <summary>
        /// Downloads segments from the cloud for an organization and repository. It receives the
        /// read-cache repository path and LRU that the read cache passes to its download callback.
        /// </summary>
        internal interface IDownloadFromCloud
        {
            Proxy.DownloadResult Download(
                uint orgId,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string readCacheRepoPath,
                ProxyLeastRecentlyUsed readCachelru);
        }

        class DownloadDataFromServer : Proxy.IDownloadDataFromServer
        {
            public DownloadDataFromServer(
                string mWriteCachePath, IDownloadFromCloud mDownloadFromCloud)
            {
                this.mWriteCachePath = mWriteCachePath;
                this.mDownloadFromCloud = mDownloadFromCloud;
            }

            /// <summary>
            /// server is turned back into an organization id with OrganizationFolder.Parse, so it
            /// has to be in the form OrganizationFolder.Get produces.
            /// </summary>
            Proxy.DownloadResult Proxy.IDownloadDataFromServer.DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string readCacheRepPath,
                ProxyLeastRecentlyUsed readCacheLru)
            {
                Proxy.DownloadResult writeCacheOut = CopyFromWriteCache(
                    server, repId, requests, mWriteCachePath,
                    readCacheRepPath, readCacheLru);

                // If the write cache supplied everything, the cloud is not called and nothing is
                // logged.
                if (writeCacheOut.RequestsThatReturnedNoData.Count == 0)
                    return writeCacheOut;

                int startTime = Environment.TickCount;

                uint orgId = OrganizationFolder.Parse(server.AsSpan());

                Proxy.DownloadResult downloadOut = mDownloadFromCloud.Download(
                    orgId, repId, writeCacheOut.RequestsThatReturnedNoData,
                    readCacheRepPath, readCacheLru);

                // The returned size covers both the blobs copied from the write cache and the
                // downloaded ones.
                downloadOut.Size += writeCacheOut.Size;

                // The chunk count is the full request count, including write-cache hits; 1048576
                // is the number of bytes in a MB.
                mLog.InfoFormat(
                    "Cloud storage download: {0:f2} MB. {1} chunks. {2} ms",
                    downloadOut.Size / 1048576f, requests.Count, Environment.TickCount - startTime);

                return downloadOut;
            }

            /// <summary>
            /// Each request is either copied into the read cache and recorded in its LRU, or added
            /// to RequestsThatReturnedNoData for a cloud download.
            /// </summary>
            static Proxy.DownloadResult CopyFromWriteCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string writeCachePath,
                string readCacheRepPath,
                ProxyLeastRecentlyUsed readCachelru)
            {
                Proxy.DownloadResult result = new Proxy.DownloadResult();

                string writeCacheRepPath = CacheRepositoryPath.Get(
                    server, repId, writeCachePath);

                // When the repository has no write-cache folder, the input list itself becomes the
                // no-data list.
                if (!Directory.Exists(writeCacheRepPath))
                {
                    result.RequestsThatReturnedNoData = requests;
                    return result;
                }

                foreach (DataObjIdPlusSegment request in requests)
                {
                    string writeCacheRevPath = CacheRevisionPath.GetFullPathToRead(
                        writeCacheRepPath, request.ObjId, request.Segment);

                    FileInfo writeCacheRevFile = new FileInfo(writeCacheRevPath);

                    if (!writeCacheRevFile.Exists)
                    {
                        result.RequestsThatReturnedNoData.Add(request);
                        mLog.DebugFormat("Revision {0}:{1} was NOT found on write-cache",
                            request.ObjId, request.Segment);
                        continue;
                    }

                    string readCacheRevPath = CacheRevisionPath.GetFullPathToWrite(
                        readCacheRepPath, request.ObjId, request.Segment);

                    // A failed copy falls back to the cloud instead of throwing.
                    if (!TryCopyFileFromWriteCache(writeCacheRevPath, readCacheRevPath))
                    {
                        result.RequestsThatReturnedNoData.Add(request);
                        mLog.DebugFormat("Revision {0}:{1} cannot be copied from write-cache",
                            request.ObjId, request.Segment);
                        continue;
                    }

                    mLog.DebugFormat("Revision {0}:{1} was found on write-cache!",
                        request.ObjId, request.Segment);

                    // The LRU is given the full file length of the copied blob.
                    readCachelru.Use(
                        server, repId,
                        request.ObjId, request.Segment,
                        DateTime.UtcNow, (ulong)writeCacheRevFile.Length);

                    result.Size += (writeCacheRevFile.Length - 25);
                };

                return result;
            }

            /// <summary>
            /// File.Copy is called without overwrite, so an existing target file throws, ends in
            /// the catch and returns false.
            /// </summary>
            static bool TryCopyFileFromWriteCache(
                string writeCacheRevPath, string readCacheRevPath)
            {
                try
                {
                    if (!File.Exists(writeCacheRevPath))
                    {
                        mLog.DebugFormat("File {0} was not found", writeCacheRevPath);
                        return false;
                    }

                    File.Copy(writeCacheRevPath, readCacheRevPath);

                    mLog.DebugFormat("File {0} copied to {1}",
                        writeCacheRevPath, readCacheRevPath);
                    return true;
                }
                catch (Exception e)
                {
                    // Checks again whether the source exists, only to choose the log message; both
                    // branches return false.
                    if (!File.Exists(writeCacheRevPath))
                    {
                        mLog.DebugFormat("File '{0}' cannot be copied from the write-cache. " +
                            "It was deleted in the meantime. It will be download from the cloud.",
                            writeCacheRevPath);
                        return false;
                    }

                    mLog.DebugFormat("File '{0}' cannot be copied from the write-cache. " +
                        "It will be download from the cloud. Error: {1}{2}{3}",
                        writeCacheRevPath, e.Message, Environment.NewLine,
                        e.StackTrace);
                    return false;
                }
            }

            readonly string mWriteCachePath;
            readonly IDownloadFromCloud mDownloadFromCloud;

            static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        }

        /// <summary>
        /// Turns the blobs the read cache supplies into ObjectDataInfo objects, keeping one entry
        /// per reported blob.
        /// </summary>
        class SaveObjectDataInfosResult : Proxy.ISaveResult
        {
            internal SaveObjectDataInfosResult(int count)
            {
                mObjectDataInfos = new List<ObjectDataInfo>(count);
            }

            internal List<ObjectDataInfo> GetDataForObjects()
            {
                return mObjectDataInfos;
            }

            void Proxy.ISaveResult.SaveBlob(
                byte[] data,
                int dataSize)
            {
                // Reads only the first dataSize bytes of the possibly larger buffer, through a
                // read-only stream.
                using (MemoryStream stream = new MemoryStream(data, 0, dataSize, false))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        PacketFileReader.FileData fileData = PacketFileReader.ReadFileData(reader);

                        ObjectDataInfo objectDataInfo = new ObjectDataInfo();

                        objectDataInfo.Id = fileData.objId;
                        objectDataInfo.CompressionType = (EnumCompressionType)fileData.compression;
                        objectDataInfo.bLastSegment = fileData.bLastSegment;
                        objectDataInfo.mData = fileData.Data;
                        // Archived blobs are marked enExternal, all others enData.
                        objectDataInfo.DataType = fileData.IsArchivedData() ?
                            EnumDataType.enExternal : EnumDataType.enData;

                        mObjectDataInfos.Add(objectDataInfo);
                    }
                }
            }

            void Proxy.ISaveResult.SaveMissingBlob(
                DataObjIdPlusSegment request)
            {
                // A null entry stands for a missing blob, so callers of GetDataForObjects must
                // handle null items.
                mObjectDataInfos.Add(null);
            }

            /// <summary>
            /// Null placeholders count, so a result holding only missing blobs is not empty.
            /// </summary>
            bool Proxy.ISaveResult.IsEmpty()
            {
                return mObjectDataInfos.Count == 0;
            }

            long Proxy.ISaveResult.GetResultSizeInBytes()
            {
                return mSize;
            }

            void Proxy.ISaveResult.ResetResult()
            {
                // Clears the collected entries along with the size, so the list starts over.
                mObjectDataInfos.Clear();
                mSize = 0L;
            }

            readonly List<ObjectDataInfo> mObjectDataInfos;
            long mSize;
        }

        /// <summary>
        /// Read cache used for data reads; its BasePath is the root for the read-cache existence
        /// checks.
        /// </summary>
        readonly Proxy mReadCache;
        readonly ChildItemIndexCache mChildItemIndexCache;

        readonly IExistOnCloud mExistOnCloud;
        readonly IDownloadFromCloud mDownloadFromCloud;
        readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// Root of the write cache, combined with the organization folder and repository by
        /// CacheRepositoryPath.
        /// </summary>
        readonly string mWriteCachePath;
    }
}

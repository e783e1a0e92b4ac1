/*
 * Serves the file data segments of a repository on a remote server from a local disk cache,
 * downloading whatever is missing. ReadData checks which requested object and segment files exist
 * and hands the misses to DownloadMissingAndCache. That method coordinates with other callers
 * through a DownloadList shared by this Proxy. ReadData then reads every request from disk into an
 * ISaveResult, retrying up to three times when files vanish between steps. Files found or deleted
 * are mirrored in the shared ProxyLeastRecentlyUsed, which keeps each cached segment's size and
 * last use.
 */
using System;
using IO = System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.PlasticCacheServer
{
    internal class Proxy
    {
        internal string BasePath { get { return mBaseCachePath; } }
        internal ProxyLeastRecentlyUsed LruCache { get { return mLru; } }

        /// <summary>
        /// The retries cover files removed between the existence check and the read, e.g. by a
        /// cleanup. Attempts 1 and 2 fail on any missing file that the download did not report as
        /// having no data; attempt 3 records such files as missing blobs instead. If all three
        /// attempts fail, the loop ends and the method returns with the result reset, and the
        /// finally block still logs the metrics.
        /// </summary>
        internal void ReadData(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            IDownloadDataFromServer downloadDataFromServer,
            ISaveResult saveResult)
        {
            int metricsStart = Environment.TickCount;

            //These are only for metrics, potentially not accurate (because of parallel threads)
            int cacheMisses = 0;
            DownloadResult downResult = new DownloadResult();

            try
            {
                // All cached files of one repository on one server live under this directory.
                string repoDataPath = CacheRepositoryPath.Get(server, repId, mBaseCachePath);

                const int MAX_RETRIES = 3;

                for (int i = 0; i < MAX_RETRIES; i++)
                {
                    List<DataObjIdPlusSegment> cacheMissesList = CheckIfDataExistsInCache(
                        server, repId, requests, repoDataPath, mLru);
                    // Only misses trigger a download; the read and the metrics use the downResult
                    // of the last attempt that downloaded.
                    if (cacheMissesList.Count > 0)
                    {
                        downResult = DownloadMissingAndCache(
                            server, repId, cacheMissesList, repoDataPath,
                            mDownloadList, mLru, downloadDataFromServer);
                    }

                    // Misses add up across retries, so this count can exceed requests.Count.
                    cacheMisses += cacheMissesList.Count;

                    var readMode = (i == MAX_RETRIES - 1)
                        ? ReadFromDisk.ReadMode.ContinueOnFileMissing
                        : ReadFromDisk.ReadMode.FailOnFileMissing;

                    if (ReadFromDisk.TryRead(
                            requests, downResult.RequestsThatReturnedNoData, repoDataPath, FlexibleBufferPool.Shared,
                            readMode, saveResult))
                    {
                        return;
                    }

                    mLog.InfoFormat(
                        "Failed to read data from disk cache. " +
                        "Maybe a cache cleanup was happening. " +
                        "Will sleep 500ms and retry. " +
                        "Retry number: {0}", i);
                    Thread.Sleep(500);
                }
            }
            finally
            {
                // Type is "cache" with no misses, "downl" when the misses equal the request count,
                // and "mixed" otherwise, e.g. 10 requests with 4 misses give "mixed". Sizes are
                // shown in MiB, dividing by 1048576.
                mLog.InfoFormat(
                    "Type: {0, 5}. Files requested: {1, 4}. Cache misses: {2, 5}. " +
                    "Total time: {3, 5} ms. " +
                    "Downloaded: {4:f2} Mb from {5}@{6}. " +
                    "Total returned: {7:f2} Mb.",
                    cacheMisses == 0 ? "cache" :
                        requests.Count == cacheMisses ? "downl" : "mixed",
                    requests.Count,
                    cacheMisses,
                    Environment.TickCount - metricsStart,
                    downResult.Size / (1024f * 1024f), repId, server,
                    saveResult.GetResultSizeInBytes() / (1024f * 1024f));
            }
        }

        /// <summary>
        /// Deletes the cached segment files of the given revisions. If the directory or the files
        /// are absent, the LRU is left alone. Otherwise the LRU entries of all those revisions are
        /// removed, even when some file deletions failed.
        /// </summary>
        internal void DeleteRevisions(
            string server, RepId repId, HashSet<long> revIds)
        {
            string repoDataPath = CacheRepositoryPath.Get(
                server, repId, mBaseCachePath);

            if (!IO.Directory.Exists(repoDataPath))
                return;

            List<string> revisions = FindCacheRevisionFiles.Find(repoDataPath, revIds);

            if (revisions.Count == 0)
                return;

            foreach (string revFile in revisions)
            {
                TryDeleteFile(revFile);
            }

            mLru.RemoveRevEntries(server, repId, revIds);
        }

        internal void DeleteData(string server, RepId repId, long revId, ulong segment)
        {
            // The LRU entry is dropped before the file; a failed delete is only logged, so the
            // file then stays on disk without an entry.
            mLru.Remove(server, repId, revId, segment);

            TryDeleteFile(CacheRevisionPath.GetFullPathToRead(CacheRepositoryPath.Get(
                server, repId, mBaseCachePath), revId, segment));
        }

        static DownloadResult DownloadMissingAndCache(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> request,
            string repoDataPath,
            DownloadList downloadList,
            ProxyLeastRecentlyUsed lru,
            IDownloadDataFromServer downloadDataFromServer)
        {
            // Filled by NotifyItemsToDownload with items that other callers are already
            // downloading; it may be null, which is checked before waiting.
            List<DataObjIdPlusSegment> pendingDownloads;

            List<DataObjIdPlusSegment> currentDownloads = null;

            try
            {
                // currentDownloads are the items this call has to fetch itself.
                currentDownloads = downloadList.NotifyItemsToDownload(
                    server, repId, request, out pendingDownloads);

                // If another thread is already downloading some of the files
                // request check again if they are already in cache. The other
                // thread may have completed the download after the call to
                // TryReadDataFromCache for these requests.
                List<DataObjIdPlusSegment> stillNotInCache = CheckIfDataExistsInCache(
                    server, repId, currentDownloads, repoDataPath, lru);

                DownloadResult ret = downloadDataFromServer.DownloadAndCache(
                    server, repId, stillNotInCache, repoDataPath, lru);

                // The wait for other callers' downloads comes after this call's own download, so
                // the two overlap in time.
                if (pendingDownloads != null)
                    downloadList.WaitForPendingDownloads(server, repId, pendingDownloads);

                return ret;
            }
            finally
            {
                // Runs even when the download or the wait throws; currentDownloads is still null
                // if NotifyItemsToDownload itself threw.
                downloadList.NotifyItemsDownloaded(
                    server, repId, currentDownloads);
            }
        }

        /// <summary>
        /// Each file that exists is recorded as used now, with its current length, so cache hits
        /// refresh the LRU order. Absent requests are returned in request order.
        /// </summary>
        static List<DataObjIdPlusSegment> CheckIfDataExistsInCache(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> request,
            string repoDataPath,
            ProxyLeastRecentlyUsed lru)
        {
            var notInCache = new List<DataObjIdPlusSegment>();

            foreach (DataObjIdPlusSegment req in request)
            {
                string fullPathToBlob = CacheRevisionPath.GetFullPathToRead(
                    repoDataPath, req.ObjId, req.Segment);

                var fileInfo = new IO.FileInfo(fullPathToBlob);

                if (!fileInfo.Exists)
                {
                    notInCache.Add(req);
                    continue;
                }

                lru.Use(server, repId, req.ObjId,
                    req.Segment, DateTime.UtcNow, (ulong)fileInfo.Length);
            }
            return notInCache;
        }

        /// <summary>
        /// Deletion errors are logged as warnings and swallowed, so one file that can't be deleted
        /// doesn't stop the others.
        /// </summary>
        static void TryDeleteFile(string revFile)
        {
            try
            {
                IO.File.Delete(revFile);
            }
            catch(Exception e)
            {
                mLog.WarnFormat("Can't delete {0}. {1}", revFile, e.Message);
                mLog.Debug(e.Message);
            }
        }

        /// <summary>
        /// Creates the cache directory when it is missing, so the Proxy can assume it exists.
        /// </summary>
        internal static Proxy Build(string dataPath, ProxyLeastRecentlyUsed lru)
        {
            if (!IO.Directory.Exists(dataPath))
                IO.Directory.CreateDirectory(dataPath);

            return new Proxy(dataPath, lru);
        }

        Proxy(string dataPath, ProxyLeastRecentlyUsed lru)
        {
            mBaseCachePath = dataPath;
            mLru = lru;
        }

        readonly string mBaseCachePath;
        readonly ProxyLeastRecentlyUsed mLru;
        /// <summary>
        /// Belongs to this Proxy and is shared by all concurrent ReadData calls on it.
        /// </summary>
        readonly DownloadList mDownloadList = new DownloadList();

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        /// <summary>
        /// Copies cached files into an ISaveResult, using one pooled buffer for each read attempt.
        /// </summary>
        private static class ReadFromDisk
        {
            internal enum ReadMode
            {
                FailOnFileMissing,
                ContinueOnFileMissing
            }

            /// <summary>
            /// Returns true only when every request was saved; on false or on an exception the
            /// partial result is reset, so a retry starts from empty. A result that stays empty is
            /// also rejected, unless requests equals requestsThatReturnedNoData element by element
            /// in the same order.
            /// </summary>
            internal static bool TryRead(
                List<DataObjIdPlusSegment> requests,
                List<DataObjIdPlusSegment> requestsThatReturnedNoData,
                string repoDataPath,
                FlexibleBufferPool bufferPool,
                ReadMode readMode,
                ISaveResult saveResult)
            {
                try
                {
                    if (!TrySaveResult(requests, requestsThatReturnedNoData, repoDataPath, bufferPool,
                            readMode, saveResult))
                    {
                        saveResult.ResetResult();
                        return false;
                    }

                    if (saveResult.IsEmpty() && !requests.SequenceEqual(requestsThatReturnedNoData))
                    {
                        saveResult.ResetResult();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error: {0}", ex.Message);
                    saveResult.ResetResult();
                    throw;
                }

                return true;
            }

            static bool TrySaveResult(
                List<DataObjIdPlusSegment> requests,
                List<DataObjIdPlusSegment> requestsThatReturnedNoData,
                string repoDataPath,
                FlexibleBufferPool bufferPool,
                ReadMode readMode,
                ISaveResult saveResult)
            {

                // One 5242880-byte (5 MiB) buffer is reused for every request; each file is read
                // with a single Read call, so a saved blob holds at most that many bytes.
                byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(
                    5242880);

                try
                {
                    int len = 0;
                    foreach (DataObjIdPlusSegment req in requests)
                    {
                        if (!TryReadDataFromCache(repoDataPath, req, buffer, out len))
                        {
                            // Items that the download reported as having no data are accepted as
                            // missing even in FailOnFileMissing mode.
                            if (readMode == ReadMode.FailOnFileMissing &&
                                !requestsThatReturnedNoData.Contains(req))
                            {
                                return false;
                            }

                            saveResult.SaveMissingBlob(req);
                            continue;
                        }

                        saveResult.SaveBlob(buffer, len);
                    }
                }
                finally
                {
                    // The buffer goes back to the pool even on an early return or an exception.
                    bufferPool.ReturnBuffer(buffer);
                }
                return true;
            }

            /// <summary>
            /// A missing file or directory becomes a false return with len set to 0. Any other
            /// error is logged and rethrown, and the stream is closed in every case.
            /// </summary>
            static bool TryReadDataFromCache(
                string repoDataPath, DataObjIdPlusSegment req, byte[] buffer, out int len)
            {
                string fullPathToBlob = CacheRevisionPath.GetFullPathToRead(
                    repoDataPath, req.ObjId, req.Segment);

                IO.FileStream fs = null;
                try
                {
                    fs = new IO.FileStream(
                        fullPathToBlob, IO.FileMode.Open, IO.FileAccess.Read);

                    len = fs.Read(buffer, 0, buffer.Length);
                    return true;
                }
                catch(IO.FileNotFoundException)
                {
                    return ProcessItemNotFound(req, out len);
                }
                catch(IO.DirectoryNotFoundException)
                {
                    return ProcessItemNotFound(req, out len);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("\t\tRevId:{0} segment:{1} cannot be read. Error: {2}",
                        req.ObjId, req.Segment, ex.Message);
                    throw;
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }

            static bool ProcessItemNotFound(DataObjIdPlusSegment req, out int len)
            {
                mLog.DebugFormat("\t\tRevId:{0} segment:{1} not found in cache.",
                    req.ObjId, req.Segment);
                len = 0;
                return false;
            }
        }

        /// <summary>
        /// Receives blobs in request order; ReadFromDisk calls ResetResult after every failed
        /// attempt, so it has to discard everything saved so far.
        /// </summary>
        internal interface ISaveResult
        {
            void SaveBlob(byte[] data, int dataSize);

            void SaveMissingBlob(DataObjIdPlusSegment request);

            bool IsEmpty();

            long GetResultSizeInBytes();

            void ResetResult();
        }

        /// <summary>
        /// Size is in bytes; RequestsThatReturnedNoData lists requests the server had no data for,
        /// which the disk read then allows to be missing.
        /// </summary>
        internal class DownloadResult
        {
            internal long Size = 0;
            internal List<DataObjIdPlusSegment> RequestsThatReturnedNoData =
                new List<DataObjIdPlusSegment>();
        }

        /// <summary>
        /// Called only with requests that were still absent from the cache right after this caller
        /// claimed them, and given the shared LRU.
        /// </summary>
        internal interface IDownloadDataFromServer
        {
            DownloadResult DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> requests,
                string repDataPath,
                ProxyLeastRecentlyUsed lru);
        }
    }
}

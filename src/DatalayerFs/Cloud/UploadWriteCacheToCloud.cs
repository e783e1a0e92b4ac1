/*
 * Drains the write cache to the cloud and then into the read cache. All work shares a pending list
 * guarded by mSyncLock. EnqueueWriteCacheContent scans the write cache once at start-up for files
 * already on disk, and Upload adds live requests. On its own thread, UploadPending takes the whole
 * list and hands it to IUploadToCloud. It then moves successful files into the read cache,
 * registers them in the LRU, and requeues failures. Stop sets mbIsFinished and wakes the threads;
 * after that, no request is queued or requeued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace DatalayerFs.Cloud
{
    internal class UploadWriteCacheToCloud
    {
        /// <summary>
        /// This is the outcome of one batch: UploadPending moves the files in SuccessRequests to
        /// the read cache and puts FailedRequests back in the queue.
        /// </summary>
        internal struct UploadResult
        {
            internal readonly List<UploadRequest> SuccessRequests;
            internal readonly List<UploadRequest> FailedRequests;

            internal UploadResult(List<UploadRequest> successRequests, List<UploadRequest> failedRequests)
            {
                SuccessRequests = successRequests;
                FailedRequests = failedRequests;
            }
        }

        /// <summary>
        /// Duplicate checks compare OrgId, RepId, RevId and Segment, never CachedFilePath.
        /// </summary>
        internal struct UploadRequest
        {
            internal readonly uint OrgId;
            internal readonly RepId RepId;
            internal readonly long RevId;
            internal readonly ulong Segment;
            internal readonly string CachedFilePath;

            internal UploadRequest(uint orgId, RepId repId, long revId, ulong segment, string cachedFilePath)
            {
                OrgId = orgId;
                RepId = repId;
                RevId = revId;
                Segment = segment;
                CachedFilePath = cachedFilePath;
            }
        }

        internal interface IUploadToCloud
        {
            UploadResult TryUpload(List<UploadRequest> requests);
        }

        /// <summary>
        /// The scanner thread gets the base path as its start argument and runs alongside the
        /// upload thread. Both are background threads, so neither keeps the process alive.
        /// </summary>
        internal static UploadWriteCacheToCloud StartNew(
            string writeCacheBasePath,
            Proxy readCache,
            IUploadToCloud uploadToCloud)
        {
            UploadWriteCacheToCloud ret = new UploadWriteCacheToCloud(readCache, uploadToCloud);

            Thread thread = new Thread(ret.EnqueueWriteCacheContent);
            thread.IsBackground = true;
            thread.Name = "EnqueueWriteCache";
            thread.Start(writeCacheBasePath);

            ret.mUploadThread.Start();

            return ret;
        }

        /// <summary>
        /// Only the upload thread is joined. The scanner stops on its own at its next check of
        /// mbIsFinished. The Join result is ignored, so Stop returns after the timeout even while
        /// an upload is still running.
        /// </summary>
        internal void Stop(TimeSpan timeout)
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.PulseAll(mSyncLock);
            }

            mUploadThread.Join(timeout);
        }

        /// <summary>
        /// Requests arriving after Stop are silently dropped. Live requests are appended without
        /// the duplicate check that the disk scan uses.
        /// </summary>
        internal void Upload(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            string filePath)
        {
            UploadRequest request = new UploadRequest(orgId, repId, revId, segment, filePath);

            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                mPending.Add(request);
                // The pulse wakes the upload thread if it is blocked in Monitor.Wait.
                Monitor.PulseAll(mSyncLock);
            }
        }

        private UploadWriteCacheToCloud(Proxy readCache, IUploadToCloud uploadToCloud)
        {
            mReadCache = readCache;
            mUploadToCloud = uploadToCloud;
            mUploadThread = new Thread(UploadPending);
            mUploadThread.Name = "UploadWriteCache";
            mUploadThread.IsBackground = true;
        }

        /// <summary>
        /// The parameter is typed object because the method is started as a parameterized thread;
        /// it runs once and exits.
        /// </summary>
        private void EnqueueWriteCacheContent(object writeCacheBasePath)
        {
            try
            {
                DirectoryInfo writeCacheBaseDir = new DirectoryInfo((string)writeCacheBasePath);
                if (!writeCacheBaseDir.Exists)
                    return;

                // On a multi-instance server, the scan waits up to two minutes for the
                // running-instance count to reach one before reading the disk.
                if (ServerConf.Get().IsMultiInstanceServer())
                {
                    WaitForSingleRunningInstance.TryWait(TimeSpan.FromMinutes(2), new GetRunningInstances());
                }

                foreach (DirectoryInfo orgDir in writeCacheBaseDir.GetDirectories())
                {
                    // A folder without a valid org_ name yields 0, and its repositories are still
                    // scanned with that id.
                    uint orgId = OrganizationFolder.Parse(orgDir.Name);

                    foreach (DirectoryInfo repDir in orgDir.GetDirectories())
                    {
                        // Folders whose names do not parse as a repository id are skipped.
                        RepId repId = RepIdFromString.Get(repDir.Name);
                        if (repId.Equals(RepId.Invalid))
                            continue;

                        // Files are taken one level below the repository folder and only when
                        // their names contain a dash. Names that RevIdAndSegmentFromString cannot
                        // parse are then skipped.
                        IEnumerable<FileInfo> files = repDir
                            .GetDirectories()
                            .SelectMany(shardDir => shardDir.GetFiles("*-*"));

                        List<UploadRequest> requestsFromDisk = new List<UploadRequest>();
                        foreach (FileInfo file in files)
                        {
                            // The parsed values are uint and are widened to the request's long and
                            // ulong fields.
                            if (RevIdAndSegmentFromString.TryGet(
                                    file.Name,
                                    out uint revId,
                                    out uint segment))
                            {
                                requestsFromDisk.Add(new UploadRequest(
                                    orgId, repId, revId, segment, file.FullName));
                            }
                        }

                        if (requestsFromDisk.Count == 0)
                            continue;

                        // Requests are enqueued per repository, so uploads can start before the
                        // scan finishes. Each batch is de-duplicated against whatever Upload
                        // already queued.
                        lock (mSyncLock)
                        {
                            if (mbIsFinished)
                                return;

                            AddNewRequests(requestsFromDisk, mPending);
                            Monitor.PulseAll(mSyncLock);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the scan, but repositories enqueued before it stay queued.
                mLog.Error("Error enqueueing the write-cache content from disk. Error: " + ex.Message);
            }
        }

        private void UploadPending()
        {
            while (true)
            {
                List<UploadRequest> requestsToUpload;
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;

                    if (mPending.Count == 0)
                    {
                        // Wait releases the lock while blocked, and continue re-checks both
                        // conditions after each wake-up.
                        Monitor.Wait(mSyncLock);
                        continue;
                    }

                    // The list is swapped rather than copied, so producers keep adding to a fresh
                    // list while the upload runs outside the lock.
                    requestsToUpload = mPending;
                    mPending = new List<UploadRequest>(requestsToUpload.Count);
                }

                UploadResult result;

                try
                {
                    int start = Environment.TickCount;
                    // The upload runs outside the lock, so Upload and the scanner are not blocked
                    // during network work.
                    result = mUploadToCloud.TryUpload(requestsToUpload);
                    mLog.InfoFormat(
                        "write cache upload - total: {0}, succeeded: {1}, failed: {2} in {3} ms",
                        requestsToUpload.Count, result.SuccessRequests.Count, result.FailedRequests.Count,
                        Environment.TickCount - start);

                    FakeBlobsFor50KUsersTest.LogUploadedBlobs(result.SuccessRequests);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "{0} requests cannot be uploaded, requeueing them. Error:{1}",
                            requestsToUpload.Count, ex.Message);

                    // When TryUpload throws, the whole batch is treated as failed so that every
                    // request is requeued.
                    result = new UploadResult(new List<UploadRequest>(0), requestsToUpload);
                }

                // Moves are done before requeueing and outside the lock.
                ProcessUploadedRequests(result.SuccessRequests, mReadCache.BasePath, mReadCache.LruCache);

                lock (mSyncLock)
                {
                    // If Stop was called during the upload, failed requests are not requeued.
                    if (mbIsFinished)
                        break;

                    // Because the list is then non-empty, the next iteration retries these
                    // immediately without waiting, together with anything added meanwhile.
                    mPending.AddRange(result.FailedRequests);
                }
            }
        }

        /// <summary>
        /// Only entries pending before the call are compared, so duplicates within requestsFromDisk
        /// itself are kept. For example, pending A,B plus disk B,C gives A,B,C. An empty pending
        /// list skips the comparison entirely.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddNewRequests(
            List<UploadRequest> requestsFromDisk,
            List<UploadRequest> pendingToUpload)
        {
            if (pendingToUpload.Count == 0)
            {
                pendingToUpload.AddRange(requestsFromDisk);
                return;
            }

            int currentPendingUploads = pendingToUpload.Count;
            pendingToUpload.Capacity = pendingToUpload.Capacity + requestsFromDisk.Count;

            foreach (UploadRequest requestFromDisk in requestsFromDisk)
            {
                if (!ContainRequest(requestFromDisk, pendingToUpload, currentPendingUploads))
                    pendingToUpload.Add(requestFromDisk);
            }
        }

        /// <summary>
        /// Performs a linear scan of the first sizeToCheck entries, so merging costs pending count
        /// times new count.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ContainRequest(
            UploadRequest requestToCheck,
            List<UploadRequest> requests,
            int sizeToCheck)
        {
            for (int i = 0; i < sizeToCheck; i++)
            {
                UploadRequest request = requests[i];
                if (requestToCheck.RevId == request.RevId &&
                    requestToCheck.Segment == request.Segment &&
                    requestToCheck.RepId.Equals(request.RepId) &&
                    requestToCheck.OrgId == request.OrgId)
                        return true;
            }

            return false;
        }

        private static void ProcessUploadedRequests(
            List<UploadRequest> requests,
            string readCacheBasePath,
            ProxyLeastRecentlyUsed readCacheLru)
        {
            foreach (UploadRequest request in requests)
            {
                TryMoveWriteCacheFileToReadCache(request, readCacheBasePath, readCacheLru);
            }
        }

        /// <summary>
        /// After an upload, the write-cache file is moved to its read-cache path and recorded in
        /// the LRU with its size. If the read cache already has the file, the write copy is just
        /// deleted. On any exception, the write copy is deleted too.
        /// </summary>
        private static void TryMoveWriteCacheFileToReadCache(
            UploadRequest request,
            string readCacheBasePath,
            ProxyLeastRecentlyUsed readCacheLru)
        {
            string readCacheFilePath = null;
            try
            {
                // A missing source file means there is nothing to move, and the method returns
                // quietly.
                FileInfo writeCacheFileInfo = new FileInfo(request.CachedFilePath);
                if (!writeCacheFileInfo.Exists)
                    return;

                string organization = OrganizationFolder.Get(request.OrgId);

                readCacheFilePath = CacheRevisionPath.GetFullPathToWrite(
                    CacheRepositoryPath.Get(organization, request.RepId, readCacheBasePath),
                    request.RevId,
                    request.Segment);

                if (File.Exists(readCacheFilePath))
                {
                    TryDeleteWriteCacheFile(request.CachedFilePath);
                    return;
                }

                File.Move(request.CachedFilePath, readCacheFilePath);

                // The size comes from the FileInfo read before the move, since the source path no
                // longer exists afterwards.
                readCacheLru.Use(
                    organization, request.RepId, request.RevId, request.Segment,
                    DateTime.UtcNow, (ulong)writeCacheFileInfo.Length);
            }
            catch (Exception ex)
            {
                // The error is logged before the delete, so LogMoveError can tell whether the
                // read-cache copy exists.
                LogMoveError(request.CachedFilePath, readCacheFilePath, ex);
                TryDeleteWriteCacheFile(request.CachedFilePath);
            }
        }

        /// <summary>
        /// The message is logged at Debug level when the destination already exists, and at Info
        /// level otherwise.
        /// </summary>
        private static void LogMoveError(
            string writeCacheFilePath, string readCacheFilePath, Exception moveEx)
        {
            if (readCacheFilePath != null && File.Exists(readCacheFilePath))
            {
                mLog.DebugFormat(
                    "File '{0}' cannot be moved from the write-cache to the read-cache."
                        + " But it's already on the read-cache. Error: {1}{2}{3}",
                    writeCacheFilePath, moveEx.Message, Environment.NewLine, moveEx.StackTrace);

                return;
            }

            mLog.InfoFormat(
                "File '{0}' cannot be moved from the write-cache to the read-cache."
                    + " It will be download from the cloud. Error: {1}{2}{3}",
                writeCacheFilePath, moveEx.Message, Environment.NewLine, moveEx.StackTrace);
        }

        /// <summary>
        /// A failed delete is logged only if the file is still there, so a concurrent removal
        /// counts as success.
        /// </summary>
        private static void TryDeleteWriteCacheFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                if (!File.Exists(filePath))
                    return;

                mLog.WarnFormat(
                    "Cannot delete file '{0}' from write cache. Error: {1}",
                    filePath, ex.Message);
            }
        }

        /// <summary>
        /// This adapter supplies ServiceGarage's running-instance count to
        /// WaitForSingleRunningInstance.
        /// </summary>
        class GetRunningInstances : WaitForSingleRunningInstance.IGetRunningInstances
        {
            int WaitForSingleRunningInstance.IGetRunningInstances.Get()
            {
                return ServiceGarage.Get().GetRunningInstances();
            }
        }

        readonly Proxy mReadCache;
        readonly IUploadToCloud mUploadToCloud;
        readonly Thread mUploadThread;
        /// <summary>
        /// The field is volatile and also set under mSyncLock; once true, it never returns to
        /// false.
        /// </summary>
        volatile bool mbIsFinished;
        readonly object mSyncLock = new object();
        /// <summary>
        /// UploadPending replaces this list on every batch, and every access to it happens inside
        /// mSyncLock.
        /// </summary>
        volatile List<UploadRequest> mPending = new List<UploadRequest>();

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

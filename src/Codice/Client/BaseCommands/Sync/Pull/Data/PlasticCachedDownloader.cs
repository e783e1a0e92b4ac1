/*
 * Downloads revision contents into temporary files in the background and hands out each file's
 * path at once. Files of 4 MB or more are queued one by one, and smaller ones are collected into
 * batches of up to 4 MB. Two thread-pool threads, started on the first request after a stop, take
 * work from the shared queues under one lock. DownloadAll queues the open batch, stops the threads
 * and waits for them to drain the queues, so callers need it before reading the returned paths;
 * Clear drops queued work and deletes the files.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.GitRepo.Data;
using Codice.GitRepo.Data.Download;
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class PlasticCachedDownloader : IPlasticCachedDownloader
    {
        public PlasticCachedDownloader(RepositoryInfo repInfo )
        {
            mRepId = repInfo.Id;
        }

        /// <summary>
        /// Null and directory revisions get null. A revision asked for before returns its cached
        /// path and is not queued again.
        /// </summary>
        public string GetDataDiskPath(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            if (revInfo.Type == EnumRevisionType.enDirectory)
                return null;

            string result;
            if (mFilesByRevIdCache.TryGetValue(revInfo.Id, out result))
                return result;

            result = mTmpFiles.GetTmpFile();

            mFilesByRevIdCache[revInfo.Id] = result;

            EnqueueFileToDownload(revInfo, result);

            return result;
        }

        public void DownloadAll()
        {
            // No file was asked for since the last stop: no download thread runs to wait for.
            if (!mbIsRunning)
                return;

            // The open batch is queued while the downloader is still running, because
            // DownloadPendingSmallFiles drops it once mbIsRunning is false.
            DownloadPendingSmallFiles();

            lock (mSyncLock)
            {
                mbIsRunning = false;
                // Wakes every waiting thread, so each one sees the stop and leaves once the queues
                // are empty.
                Monitor.PulseAll(mSyncLock);
            }

            // Each thread must finish to empty the structures: wait for them
            mRunningThreadsBarrier.WaitForThreadsFinish();
        }

        public void Clear()
        {
            // Emptying the queues and stopping under the lock makes the threads exit without
            // finishing queued work; this method does not wait for them.
            lock (mSyncLock)
            {
                mBigFileDownloads.Clear();
                mSmallFileDownloads.Clear();
                mbIsRunning = false;

                Monitor.PulseAll(mSyncLock);
            }

            mRevIdsPendingToDownload.Clear();
            mFilesByRevIdCache.Clear();
            mSizePendingToDownload = 0;
            mTmpFiles.RemoveTmpFiles();
        }

        void EnqueueFileToDownload(RevisionInfo revInfo, string path)
        {
            lock (mSyncLock)
            {
                if (!mbIsRunning)
                {
                    InitializeDownloaders();
                    mbIsRunning = true;
                }
            }

            // The cutoff is inclusive, so a file of exactly 4,194,304 bytes takes the big-file
            // path.
            if (revInfo.Size >= MAX_PACKET_SIZE)
            {
                // Handle big files

                DownloadBigFile(revInfo, path);
                return;
            }

            // With 3 MB pending and a 2 MB file, 5 MB exceeds the limit, so the 3 MB batch is
            // queued first and the 2 MB file starts a new batch.
            if (revInfo.Size + mSizePendingToDownload > MAX_PACKET_SIZE)
                DownloadPendingSmallFiles();

            // The cast fits because every file that reaches this line is smaller than 4 MB.
            mSizePendingToDownload += (int)revInfo.Size;

            mRevIdsPendingToDownload.Add(revInfo.Id);
        }

        /// <summary>
        /// A thread waits while both queues are empty and the downloader is running, and it exits
        /// only when both queues are empty and the downloader has stopped, so work queued before
        /// DownloadAll is done first. Big files are taken before small batches.
        /// </summary>
        void DownloadThread(object state)
        {
            mThreadInitializer.InitThread();

            try
            {
                for (; ; )
                {
                    BigFileInfo bigFile = null;
                    Dictionary<long, string> filesByRevId = null;

                    lock (mSyncLock)
                    {
                        if (mSmallFileDownloads.Count == 0 && mBigFileDownloads.Count == 0)
                        {
                            if (!mbIsRunning)
                                return;

                            Monitor.Wait(mSyncLock);
                            continue;
                        }

                        if (mBigFileDownloads.Count > 0)
                            bigFile = mBigFileDownloads.Dequeue();

                        if (bigFile == null)
                        {
                            if (mSmallFileDownloads.Count > 0)
                                filesByRevId = mSmallFileDownloads.Dequeue();
                        }
                    }

                    if (filesByRevId != null)
                        PlasticFileDownloader.DowloadFiles(mRepId, filesByRevId);
                    else
                        PlasticFileDownloader.DownloadBigFile(
                            mRepId, bigFile.RevId, bigFile.Path);
                }
            }
            finally
            {
                // Counted in finally so the wait in DownloadAll ends even if a download throws.
                mRunningThreadsBarrier.AddFinishedThread();
                mThreadInitializer.CleanThread();
            }
        }

        void DownloadBigFile(RevisionInfo revInfo,string path)
        {
            BigFileInfo info = new BigFileInfo(revInfo.Id, path);

            lock (mSyncLock)
            {
                // Requests made after a stop are not queued.
                if (!mbIsRunning)
                    return;

                mBigFileDownloads.Enqueue(info);
                Monitor.Pulse(mSyncLock);
            }
        }

        void DownloadPendingSmallFiles()
        {
            if (mRevIdsPendingToDownload.Count == 0)
                return;

            Dictionary<long, string> filesByRevId =
                new Dictionary<long, string>(mRevIdsPendingToDownload.Count);

            // Paths come from the cache, which GetDataDiskPath filled before it added the revision
            // id to the pending list.
            foreach(long revid in mRevIdsPendingToDownload)
                filesByRevId[revid] = mFilesByRevIdCache[revid];

            lock (mSyncLock)
            {
                if (!mbIsRunning)
                    return;

                mSmallFileDownloads.Enqueue(filesByRevId);
                Monitor.Pulse(mSyncLock);
            }

            mSizePendingToDownload = 0;
            mRevIdsPendingToDownload.Clear();
        }

        void InitializeDownloaders()
        {
            // Reset before the threads are queued, so the barrier again expects two finishing
            // threads.
            mRunningThreadsBarrier.Reset();
            for (int i = 0; i < mNumDownloaderThreads; i++)
                ThreadPool.QueueUserWorkItem(DownloadThread);
        }

        class BigFileInfo
        {
            internal BigFileInfo(
                long revId,
                string path)
            {
                RevId = revId;
                Path = path;
            }

            internal long RevId;
            internal string Path;
        }

        readonly RepId mRepId;

        const int mNumDownloaderThreads = 2;

        volatile bool mbIsRunning;
        int mSizePendingToDownload;

        const int MAX_PACKET_SIZE = 4 * 1024 * 1024;

        readonly RunningThreadsBarrier mRunningThreadsBarrier = new RunningThreadsBarrier(
            mNumDownloaderThreads);

        ThreadInitializer mThreadInitializer = new ThreadInitializer();
        TmpFiles mTmpFiles = new TmpFiles();

        object mSyncLock = new object();

        Queue<BigFileInfo> mBigFileDownloads =
            new Queue<BigFileInfo>();
        Queue<Dictionary<long, string>> mSmallFileDownloads =
            new Queue<Dictionary<long, string>>();
        Dictionary<long, string> mFilesByRevIdCache =
            new Dictionary<long, string>();
        List<long> mRevIdsPendingToDownload =
            new List<long>();
    }
}

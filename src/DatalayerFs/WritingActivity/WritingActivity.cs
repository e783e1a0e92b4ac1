/*
 * Counts writes per organization and repository in memory. Every five minutes, a background thread
 * flushes the counts as timestamped rows into per-date activity files. WritingActivityStorage
 * separately prunes the files that fall outside a window of recent days. The counts are guarded by
 * RepositoryWritingActivity's own lock, while mWriteLock keeps a flush and Clean from overlapping.
 * Start must run before Stop, which signals the thread and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs.WritingActivity
{
    public class WritingActivityStorage
    {
       /// <summary>
       /// Keeps the paths GetRepositoryWritingActivityFile gives for utcToday and the
       /// activityWindowSizeDays - 1 days before it, and hands every other file in the folder to
       /// deleteFiles. Example: a window of 3 on the 10th keeps the paths for the 10th, 9th and
       /// 8th. A window of 0 or less keeps none, so every file is deleted.
       /// </summary>
       public static void DeleteOldActivityFiles(
            uint orgId,
            RepId repId,
            DateTime utcToday,
            int activityWindowSizeDays,
            StorageFilePaths filePaths,
            IDeleteFile deleteFiles)
        {
            string repWritingActvityFolder =
                filePaths.GetRepositoryWritingActivityFolder(orgId, repId);

            if (!Directory.Exists(repWritingActvityFolder))
                return;

            // Lookup is by exact string, so these paths must be formatted like the ones
            // EnumerateFiles returns for the folder.
            HashSet<string> monthFilePaths = new HashSet<string>();
            for (int i = 0; i < activityWindowSizeDays; i++)
            {
                string filePath = filePaths.GetRepositoryWritingActivityFile(
                    orgId, repId, utcToday.AddDays(-i));

                monthFilePaths.Add(filePath);
            }

            foreach (string filePath in Directory.EnumerateFiles(repWritingActvityFolder))
            {
                if (monthFilePaths.Contains(filePath))
                    continue;

                deleteFiles.Delete(filePath);
            }
        }

        /// <summary>
        /// Every file outside the window is handed to Delete; the method does not remove files
        /// itself.
        /// </summary>
        public interface IDeleteFile
        {
            void Delete(string file);
        }
    }
}

namespace DatalayerFs.WritingActivity
{
    internal class RegisterWritingActivity
    {
        internal RegisterWritingActivity(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        internal void Start()
        {
            mThread = new Thread(ThreadProc);
            mThread.Name = "RegisterWritingActivity";
            mThread.IsBackground = true;
            mThread.Start();
        }

        /// <summary>
        /// Setting the flag and pulsing under mSyncLock wakes the thread from its wait, and Join
        /// then blocks until the thread has exited. mThread is set only in Start, so Start must
        /// have run first.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
        }

        internal void For(uint orgId, RepId repId)
        {
            mWritingActivity.RegisterFor(orgId, repId);
        }

        /// <summary>
        /// Holding mWriteLock makes Clean wait for any flush in progress to finish writing its
        /// files. It also keeps the next flush from taking its snapshot until this repository's
        /// pending count is gone.
        /// </summary>
        internal void Clean(uint orgId, RepId repId)
        {
            lock(mWriteLock)
            {
                mWritingActivity.Clean(orgId, repId);
            }
        }

        void ThreadProc()
        {
            while (true)
            {
                lock (mSyncLock)
                {
                    // If Stop set the flag while the thread was saving outside the wait, the loop
                    // ends here without another save.
                    if (mbIsFinished)
                        break;

                    // Wait returns true only when Stop pulsed; the pending counts are then saved
                    // once more and the thread ends. On the five-minute timeout it returns false,
                    // and the save below runs outside mSyncLock.
                    if (Monitor.Wait(mSyncLock, DUMP_INTERVAL_MILLISECONDS))
                    {
                        SaveWritingActivity();

                        mLog.Info("Thread finishing");
                        break;
                    }
                }

                SaveWritingActivity();
            }
        }

        /// <summary>
        /// Saves the pending counts; an error is logged, so it never ends the thread.
        /// </summary>
        void SaveWritingActivity()
        {
            try
            {
                lock (mWriteLock)
                {
                    DumpWritingActivityToStorage(
                        mWritingActivity.GetWritingActivity(), mStorageFiles);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error adding write activity: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        void DumpWritingActivityToStorage(IEnumerable<WritingActivityCount> writeCounts, StorageFiles storageFiles)
        {
            // One timestamp serves the whole flush, so every row of a flush goes to files for the
            // same date.
            DateTime nowUtc = SystemDateTime.GetDateTime();
            foreach (WritingActivityCount writeCount in writeCounts)
            {
                IMemoryMappedStorageFile file = GetFileEnsureExists(
                    writeCount.OrgId, writeCount.RepId, nowUtc, storageFiles);

                RepositoryWritingActivityRow row = new RepositoryWritingActivityRow()
                {
                    Timestamp = nowUtc.Ticks,
                    Count = writeCount.Count
                };

                // One row per organization and repository, holding the count gathered since the
                // previous flush.
                RepositoryWritingActivityWriter.Write(ref row, file);
            }
        }

        static IMemoryMappedStorageFile GetFileEnsureExists(
            uint orgId, RepId repId, DateTime utcDate, StorageFiles storageFiles)
        {
            string filePath = storageFiles.Paths.GetRepositoryWritingActivityFile(
                orgId, repId, utcDate);

            if (!File.Exists(filePath))
            {
                MemoryMappedStorageFile.Create(filePath, WRITING_ACTIVITY_FILE_VERSION);
            }

            // We cannot create a write IFile here, because there could be many
            // threads accessing this instance and nothing guarantees that the last
            // IFile instance disposed will be the one created here
            return storageFiles.GetRepositoryWritingActivityFile(orgId, repId, utcDate);
        }

        class RepositoryWritingActivity
        {
            internal void RegisterFor(uint orgId, RepId repId)
            {
                lock (mLock)
                {
                    if (!mWritingActivities.TryGetValue(orgId, out Dictionary<RepId, uint> repositories))
                    {
                        repositories = new Dictionary<RepId, uint>();
                        mWritingActivities.Add(orgId, repositories);
                    }

                    if (!repositories.TryGetValue(repId, out uint repCount))
                    {
                        repositories.Add(repId, 1);
                        return;
                    }

                    repositories[repId] = repCount + 1;
                }
            }

            internal void Clean(uint orgId, RepId repId)
            {
                lock(mLock)
                {
                    if (!mWritingActivities.TryGetValue(orgId, out Dictionary<RepId, uint> repositories))
                    {
                        return;
                    }

                    // Only the repository's pending count is removed; its organization's
                    // dictionary stays, even when empty.
                    repositories.Remove(repId);
                }
            }

            /// <summary>
            /// Takes the snapshot and clears the counts under one lock, so a write registered
            /// during the flush is counted in the next one. Example: 3 writes to one repository
            /// give a single entry with Count 3 and leave the dictionary empty.
            /// </summary>
            internal IEnumerable<WritingActivityCount> GetWritingActivity()
            {
                var result = new List<WritingActivityCount>();
                lock(mLock)
                {
                    foreach (uint orgId in mWritingActivities.Keys)
                    {
                        var repWriteCount = mWritingActivities[orgId];
                        foreach (RepId repId in repWriteCount.Keys)
                        {
                            result.Add(new WritingActivityCount()
                            {
                                OrgId = orgId,
                                RepId = repId,
                                Count = repWriteCount[repId]
                            });
                        }
                    }
                    mWritingActivities.Clear();
                }
                return result;
            }

            object mLock = new object();
            Dictionary<uint, Dictionary<RepId, uint>> mWritingActivities =
                new Dictionary<uint, Dictionary<RepId, uint>>();
        }

        class WritingActivityCount
        {
            internal uint OrgId;
            internal RepId RepId;
            internal uint Count;
        }

        Thread mThread;
        bool mbIsFinished;
        readonly StorageFiles mStorageFiles;
        readonly RepositoryWritingActivity mWritingActivity = new RepositoryWritingActivity();

        readonly object mSyncLock = new object();
        readonly object mWriteLock = new object();

        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms, so five minutes pass between flushes.
        /// </summary>
        const int DUMP_INTERVAL_MILLISECONDS = 5 * 60 * 1000;
        const short WRITING_ACTIVITY_FILE_VERSION = 1;

        static ILog mLog = LogManager.GetLogger("RepositoryWritingActivity");
    }
}

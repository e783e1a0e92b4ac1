/*
 * Runs periodic sweeps that permanently remove repositories whose deletion was recorded longer ago
 * than a grace period. For the smoke-test grace period, Start runs one sweep at once. Otherwise it
 * launches a background thread that waits five minutes, then sweeps and sleeps in a loop until
 * Stop sets mbIsStopped and pulses mLock. Each sweep reads every organization's
 * deleted-repositories file and first removes each expired row from that file. It then deletes the
 * repository's local metadata folder, and also its usage entry, share folder and cloud data where
 * the settings call for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

using DatalayerFs.Cloud;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;


namespace DatalayerFs.ReposDeletion
{
    public class DeleteReposScheduler
    {
        /// <summary>
        /// The grace period is normalized here, so every later use sees the smoke-test value, the
        /// default, or a positive day count.
        /// </summary>
        public DeleteReposScheduler(
            bool bUseOrganizations, int gracePeriodDays, int frequencyCheckMillis,
            StorageFiles storageFiles, IDeleteFromCloud deleteFromCloudApi)
        {
            mbUseOrganizations = bUseOrganizations;
            mGracePeriodDays = GetValidGracePeriodDays(gracePeriodDays);
            mFrequencyCheckMillis = frequencyCheckMillis;
            mStorageFiles = storageFiles;
            mDeleteFromCloudApi = deleteFromCloudApi;
        }

        internal void Start()
        {
            // In smoke-test mode no thread is created and mbIsStopped is set, so a later Stop
            // returns at once.
            if (IsSmokeTestGracePeriod(mGracePeriodDays))
            {
                mLog.DebugFormat("Running debug/smoke {0} just once.", DELETE_REPOS_THREAD_NAME);
                DeleteOutOfGracePeriodRepos();
                mbIsStopped = true;
                return;
            }

            // Being a background thread, it does not keep the process running if Stop is never
            // called.
            mThread = new Thread(Execute);
            mThread.Name = DELETE_REPOS_THREAD_NAME;
            mThread.IsBackground = true;
            mThread.Start();

            mLog.DebugFormat(
                "Started DeleteReposScheduler thread: [{0}] days of grace period, run every [{1}] ms",
                mGracePeriodDays, mFrequencyCheckMillis);
        }

        internal void Stop()
        {
            if (mbIsStopped)
                return;

            mLog.Debug("Stop thread requested");

            // The flag is set before the pulse so that the woken worker sees it. The initial wait
            // returns true on a pulse, and the loop checks the flag at its top.
            mbIsStopped = true;
            lock (mLock)
            {
                Monitor.Pulse(mLock);
            }

            if (mThread == null)
                return;

            // Blocks until the worker exits. A sweep in progress checks the flag only between
            // repositories, so this can wait through the current repository's deletion, including
            // retry sleeps.
            mThread.Join();
        }

        /// <summary>
        /// The smoke-test sentinel is kept as it is, zero or any other negative value becomes 14,
        /// and a positive value such as 30 stays 30.
        /// </summary>
        int GetValidGracePeriodDays(int gracePeriodDays)
        {
            if (IsSmokeTestGracePeriod(gracePeriodDays))
                return SMOKE_TEST_GRACE_PERIOD_DAYS;

            if (gracePeriodDays <= 0)
                return DEFAULT_GRACE_PERIOD_DAYS;

            return gracePeriodDays;
        }

        static bool IsSmokeTestGracePeriod(int gracePeriodDays)
        {
            return gracePeriodDays == SMOKE_TEST_GRACE_PERIOD_DAYS;
        }

        void Execute()
        {
            try
            {
                lock (mLock)
                {
                    // Monitor.Wait returns true only when woken by a pulse, which here comes only
                    // from Stop. If Stop arrives during the five-minute delay, the first sweep is
                    // skipped entirely.
                    if (Monitor.Wait(mLock, INITIAL_SLEEP_BEFORE_FIRST_SWEEP_MILLIS))
                        return;
                }

                while (true)
                {
                    if (mbIsStopped)
                        return;

                    // Environment.TickCount is an int that wraps around. In an unchecked context
                    // the subtraction below still gives the right elapsed time across a wrap.
                    int startMillis = Environment.TickCount;

                    DeleteOutOfGracePeriodRepos();

                    int totalMillis = Environment.TickCount - startMillis;
                    mLog.DebugFormat(
                        "Delete repos sweep took {0} ms.",
                        totalMillis);

                    if (mbIsStopped)
                        return;

                    // The sweep's own duration is subtracted so that sweeps start about
                    // mFrequencyCheckMillis apart, with at least 5000 ms between them. With a
                    // frequency of 60000 ms, a 58000 ms sweep gives 2000, which is raised to 5000.
                    // A 70000 ms sweep gives -10000, which is also raised to 5000.
                    int sleepTime = mFrequencyCheckMillis - totalMillis;
                    lock (mLock)
                    {
                        // The return value is ignored. Whether woken by Stop or by the timeout,
                        // the loop re-checks mbIsStopped at its top.
                        Monitor.Wait(mLock, sleepTime < MIN_SLEEP_MILLIS_BETWEEN_SWEEPS ?
                            MIN_SLEEP_MILLIS_BETWEEN_SWEEPS : sleepTime);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that gets this far ends the loop and the thread. It is logged, and
                // nothing here restarts the thread.
                mLog.ErrorFormat(
                    "Delete repos scheduler loop crashed: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Catches every exception, so an organization that fails stops the rest of that sweep, but
        /// the loop in Execute keeps running.
        /// </summary>
        public void DeleteOutOfGracePeriodRepos()
        {
            try
            {
                // The cutoff is now minus the grace period. With 14 days, a repo deleted 15 days
                // ago is older than the cutoff and is removed, while one deleted 10 days ago is
                // kept. With the negative smoke-test value, the cutoff lies in the future.
                DateTime minimumDeleteDate = SystemDateTime.GetDateTime().AddDays(-1 * mGracePeriodDays);

                List<uint> orgIds = GetAllOrganizationIds(mbUseOrganizations);
                foreach (uint orgId in orgIds)
                {
                    DeleteAllOrganizationReposOutOfGracePeriod(
                        orgId, mStorageFiles, minimumDeleteDate, mbUseOrganizations, mDeleteFromCloudApi);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Deleting repos out of grace period failed: {0}",
                    ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        List<uint> GetAllOrganizationIds(bool bUseOrganizations)
        {
            // Without organizations, the single organization id 0 is swept.
            if (bUseOrganizations)
                return Organizations.Get().GetAllOrganizationIds();

            List<uint> orgIds = new List<uint>();
            orgIds.Add(0);
            return orgIds;
        }

        void DeleteAllOrganizationReposOutOfGracePeriod(
            uint orgId, StorageFiles storageFiles, DateTime minimumDeleteDate,
            bool bUseOrganizations, IDeleteFromCloud deleteFromCloudApi)
        {
            string deletedReposFile = storageFiles.Paths.GetDeletedRepositoriesFile(orgId);
            // Organizations with no deleted-repositories file are skipped before the locked file
            // is opened.
            if (!File.Exists(deletedReposFile))
                return;

            LockedStorageFile lockedDeletedReposFile = storageFiles.GetDeletedRepositoriesFile(orgId);

            // All rows are read up front, then removed one at a time, so this list is a snapshot
            // taken at the start of the sweep.
            List<DeletedRepositoryRow> rowsToRemove =
                DeletedRepositoryReader.ReadAll(lockedDeletedReposFile);

            foreach (DeletedRepositoryRow row in rowsToRemove)
            {
                // Stop is honored between repositories, never in the middle of one.
                if (mbIsStopped)
                    return;

                RepId repId = new RepId(row.Id, row.ModuleId);
                // The comparison is in ticks: a row stamped later than the cutoff is still in
                // grace, and a row equal to the cutoff counts as expired.
                if (row.DeleteTimeStamp > minimumDeleteDate.Ticks)
                    continue;

                // remove from deleted_repositories file before actually deleting the repo
                // so that maintenance tasks (deltree, prune...) don't try to access metadata
                if (!RemoveFromDeletedStorageList(
                    orgId, repId, storageFiles))
                    continue;

                // Reached only when RemoveFromDeletedStorageList removed a row. If the writer
                // returned an empty row, the repo is skipped.
                DeleteSingleRepoOutOfGracePeriod(
                    orgId, repId, storageFiles, bUseOrganizations, deleteFromCloudApi);
            }
        }

        static void DeleteSingleRepoOutOfGracePeriod(
            uint orgId, RepId repId, StorageFiles storageFiles,
            bool bUseOrganizations, IDeleteFromCloud deleteFromCloudApi)
        {
            // Runs in a fixed order. A local folder that is missing or cannot be deleted is only
            // logged, and the later steps still run.
            DeleteLocalJetFolder(orgId, repId, storageFiles);
            // Per-repository usage is removed only when organizations are off.
            if (!bUseOrganizations)
                UsagePerRepositoryFile.RemoveOrganizationRepositoryUsage(orgId, repId);

            Exception e;
            // The share folder is deleted only on multi-instance servers. If all retries fail, the
            // last exception is logged and deletion goes on.
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !TryDeleteDirectoryWithRetries(
                    ShareFolder.Get().GetRepositoryShareFolder(orgId, repId), out e))
            {
                mLog.ErrorFormat(
                    "Unable to remove share folder for organization {0}, repository {1}: {2}",
                    orgId, repId, e.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
            }

            // Without a cloud API, cloud blobs and backups are left untouched.
            if (deleteFromCloudApi == null)
                return;

            CloudBlobsRepoEraser.DeleteCloudBlobs(orgId, repId, deleteFromCloudApi);
            CloudBlobsRepoEraser.DeleteCloudBackups(orgId, repId, deleteFromCloudApi);
        }

        static bool RemoveFromDeletedStorageList(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            LockedStorageFile lockedDeletedReposFile =
                storageFiles.GetDeletedRepositoriesFile(orgId);

            DeletedRepositoryRow removedRow = DeletedRepositoryWriter.RemoveRepository(
                repId.Id, repId.ModuleId, lockedDeletedReposFile);

            // Returns true only when a row was actually removed, that is, when the writer did not
            // return the empty row.
            return !DeletedRepositoryRow.IsEmpty(ref removedRow);
        }

        static void DeleteLocalJetFolder(
            uint orgId, RepId repToTerminate, StorageFiles storageFiles)
        {
            DirectoryInfo deletedRepoDir = new DirectoryInfo(
                storageFiles.Paths.GetRepositoryBaseMetadataPath(orgId, repToTerminate));

            // The target is not the base metadata path itself but its sibling with the deleted_
            // prefix: for base path <parent>/<name> it is <parent>/deleted_<name>.
            string atDeletedRepoPath = Path.Combine(
                deletedRepoDir.Parent.FullName,
                DELETED_FLAGGING_PREFIX + deletedRepoDir.Name);

            mLog.DebugFormat(
                    "About to delete all local stored data of rep id [{0}] from org id [{1}]. Path: [{2}]",
                    repToTerminate, orgId, atDeletedRepoPath);

            // A missing folder gets a warning and no retries.
            if (!Directory.Exists(atDeletedRepoPath))
            {
                mLog.WarnFormat(
                    "Cannot delete local stored data of rep id [{0}] from org id [{1}]. Path not found: [{2}]",
                    repToTerminate, orgId, atDeletedRepoPath);
                return;
            }

            Exception e;
            if (TryDeleteDirectoryWithRetries(atDeletedRepoPath, out e))
                return;

            mLog.ErrorFormat(
                "Unable to remove repository metadata dir [{0}] of deleted rep {1} after {2} retries. {3}",
                atDeletedRepoPath, repToTerminate, MAX_DELETE_LOCALDIR_RETRIES,
                e == null ? string.Empty : e.Message);
            mLog.DebugFormat(
                e == null ? string.Empty : e.StackTrace);
        }

        /// <summary>
        /// Makes up to 10 attempts and sleeps 3 s after every failure, the last one included, so a
        /// path that never deletes blocks for about 30 s. e holds the last exception and stays null
        /// on success.
        /// </summary>
        static bool TryDeleteDirectoryWithRetries(string path, out Exception e)
        {
            e = null;
            for (int i = 0; i < MAX_DELETE_LOCALDIR_RETRIES; i++)
            {
                try
                {
                    Directory.Delete(path, true);
                    return true;
                }
                catch (Exception ex)
                {
                    Thread.Sleep(DELETE_LOCALDIR_RETRY_INTERVAL_SECS * MILLIS_IN_SECOND);
                    e = ex;
                }
            }

            return false;
        }

        /// <summary>
        /// Set by Start and Stop on the calling thread and read by the worker thread; volatile
        /// makes those reads see the latest write.
        /// </summary>
        volatile bool mbIsStopped;
        Thread mThread;

        readonly bool mbUseOrganizations;
        readonly int mGracePeriodDays;
        readonly int mFrequencyCheckMillis;
        readonly StorageFiles mStorageFiles;
        readonly IDeleteFromCloud mDeleteFromCloudApi;

        /// <summary>
        /// Monitor object for the worker's timed waits and Stop's pulse.
        /// </summary>
        object mLock = new object();

        const int MAX_DELETE_LOCALDIR_RETRIES = 10;
        const int DELETE_LOCALDIR_RETRY_INTERVAL_SECS = 3;
        const int MILLIS_IN_SECOND = 1000;
        const int INITIAL_SLEEP_BEFORE_FIRST_SWEEP_MILLIS = 5 * 60 * 1000;
        const int MIN_SLEEP_MILLIS_BETWEEN_SWEEPS = 5000;
        const int SMOKE_TEST_GRACE_PERIOD_DAYS = -9127;
        const int DEFAULT_GRACE_PERIOD_DAYS = 14;
        const string DELETED_FLAGGING_PREFIX = "deleted_";
        const string DELETE_REPOS_THREAD_NAME = "DeleteReposScheduler";

        static readonly ILog mLog = LogManager.GetLogger(DELETE_REPOS_THREAD_NAME);

        internal struct RepToDeleteBlobs
        {
            internal RepToDeleteBlobs(uint orgId, RepId repId)
            {
                OrgId = orgId;
                RepId = repId;
            }

            internal readonly uint OrgId;
            internal readonly RepId RepId;
        }
    }
}

/*
 * Executes one schedule file. Once a minute it rereads the file, picks the targets due for the
 * current minute of the day and marks them in progress in the file. It then hands them to its own
 * BackupQueue. The queue calls BackupFinished for each successful backup, which removes that
 * target from the file. The file shrinks until it is empty, and the runner then marks itself
 * finished. The file is the only state the polling thread and the backup threads share. The
 * queue's thread starts in the constructor, the polling thread only in Start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DatalayerFs.Backup.Scheduler.Storage;
using DatalayerFs.Backup.Scheduler.Algorithm;
using Codice.CM.Server;
using Codice.LogWrapper;
using Datadog.Trace;

namespace DatalayerFs.Backup.Scheduler
{
    internal class DailyBackupRunner : BackupQueue.IBackupFinishedListener
    {
        public DailyBackupRunner(
            StorageFiles storageFiles, 
            string scheduleFilePath)
        {
            mScheduleFilePath = scheduleFilePath;
            mStorageFiles = storageFiles;

            mQueue = new BackupQueue(this);
        }

        internal bool IsFinished()
        {
            lock (mSyncLock)
                return mbIsFinished;
        }

        internal void Start()
        {
            mThread = new Thread(ThreadProc);
            mThread.Name = "DailyBackupRunner";
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal void Stop()
        {
            lock (mSyncLock)
            {
                // The queue is stopped and its worker joined before the flag is set and the
                // polling thread is woken.
                mQueue.Stop();

                {
                    mbIsFinished = true;
                    Monitor.Pulse(mSyncLock);
                }
            }

            mThread.Join();
        }

        void ThreadProc(object state)
        {
            try
            {
                // Clears every in-progress flag before the first pass, so no flag set before this
                // runner started carries into its loop.
                ScheduleFile.CleanAllIsInProgress(
                    mStorageFiles.GetBackupScheduleFile(mScheduleFilePath));

                while (true)
                {
                    var schedule = ScheduleFile.GetSchedule(
                        mStorageFiles.GetBackupScheduleFile(mScheduleFilePath));

                    // The file is empty once BackupFinished has removed every target.
                    if (schedule.Count == 0)
                    {
                        mLog.DebugFormat(
                            "Schedule {0} finished",
                             mScheduleFilePath);

                        mbIsFinished = true;
                        return;
                    }

                    mLog.DebugFormat(
                        "Schedule {0}, {1} backups pending",
                        mScheduleFilePath,
                        GetCount(schedule));

                    // Example: at 13:47:30 UTC the time frame is 827, the whole minutes since
                    // midnight.
                    int timeFrame = GetTimeFrame(SystemDateTime.GetDateTime());
                    var backups = PendingBackupsForTimeFrame.Get(
                        schedule, timeFrame);

                    if (backups.Count > 0)
                    {
                        // The in-progress flags are written to the file before the targets are
                        // queued.
                        ScheduleFile.SetAsInProgress(
                            mStorageFiles.GetBackupScheduleFile(mScheduleFilePath),
                            backups);

                        mLog.DebugFormat(
                            "Enqueuing {0} backups for timeframe {1}, schedule {2}",
                            backups.Count,
                            timeFrame,
                            mScheduleFilePath);
                        mQueue.Enqueue(backups);
                    }

                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            return;

                        // Checks again after 1 minute (60000 ms); a pulse from Stop makes Wait
                        // return true and ends the thread.
                        if (Monitor.Wait(mSyncLock,
                            (int)TimeSpan.FromMinutes(MINUTES_TO_CHECK_PENDING_BACKUPS).TotalMilliseconds))
                        {
                            mLog.Info("DailyBackupRunner thread finishing");
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error executing the schedule {0}: {1}",
                    mScheduleFilePath,
                    ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                // Any failure ends this runner and marks it finished, so BackupScheduler prunes it
                // on its next pass.
                lock (mSyncLock)
                    mbIsFinished = true;
            }
        }

        /// <summary>
        /// Counts only targets not flagged in progress; this is the pending number that gets
        /// logged.
        /// </summary>
        private static int GetCount(
            Dictionary<int, List<Storage.BackupTarget>> schedule)
        {
            int count = 0;
            foreach (var timeFrameTargets in schedule.Values)
            {
                foreach (var target in timeFrameTargets)
                {
                    if (!target.IsInProgress)
                        count++;
                }
            }

            return count;
        }

        private static int GetTimeFrame(DateTime utcDate)
        {
            return (int)utcDate.TimeOfDay.TotalMinutes;
        }

        /// <summary>
        /// The queue's parallel workers call this at the same time. The lock serializes the read,
        /// remove and write of the schedule file so one removal cannot overwrite another.
        /// </summary>
        void BackupQueue.IBackupFinishedListener.BackupFinished(Storage.BackupTarget target)
        {
            lock (mBackupFinishedLock)
            {
                mLog.DebugFormat(
                    "Backup for orgId {0} and repId {1} finished ok. Removing from the schedule file {2}.",
                    target.OrgId,
                    target.RepId,
                    mScheduleFilePath);

                ScheduleFile.Remove(
                    mStorageFiles.GetBackupScheduleFile(mScheduleFilePath), target);
            }
        }

        private Thread mThread;
        private bool mbIsFinished;
        private readonly string mScheduleFilePath;
        private readonly StorageFiles mStorageFiles;
        private readonly BackupQueue mQueue;

        private readonly object mSyncLock = new object();
        private readonly object mBackupFinishedLock = new object();

        private const int MINUTES_TO_CHECK_PENDING_BACKUPS = 1;

        private static readonly ILog mLog = LogManager.GetLogger("DailyBackupRunner");
    }
}

/*
 * Drives daily repository backups from a background thread. After an initial five-minute wait it
 * resumes every schedule file other than today's. It then loops once per day: it builds today's
 * schedule from recent activity if no file exists, starts a DailyBackupRunner for it and sleeps
 * until the next day. Every runner is kept in mRunners under mSyncLock so Stop can stop them all,
 * and finished runners are pruned after each sleep. Start must come before Stop, since Stop joins
 * the thread that Start creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Codice.CM.Server;
using DatalayerFs.Backup.Scheduler.Algorithm;
using DatalayerFs.Backup.Scheduler.Storage;
using Newtonsoft.Json;
using Codice.LogWrapper;

namespace DatalayerFs.Backup.Scheduler
{
    public class BackupScheduler
    {
        public BackupScheduler(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        internal void Start()
        {
            mThread = new Thread(ThreadProc);
            mThread.Name = "BackupScheduler";
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal void Stop()
        {
            // Runners are stopped while the lock is held, so the worker cannot add or prune
            // runners meanwhile.
            lock (mSyncLock)
            {
                foreach (var runner in mRunners)
                    runner.Stop();

                {
                    mbIsFinished = true;
                    // Pulse wakes the worker from either the initial wait or the daily wait, and
                    // that Wait then returns true.
                    Monitor.Pulse(mSyncLock);
                }
            }

            // The join happens outside the lock so the worker can take it again and see the flag.
            mThread.Join();
        }

        void ThreadProc(object state)
        {
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                // Waits 5 minutes (300000 ms) before doing any work; the call returns true only if
                // Stop pulses during that time.
                if (Monitor.Wait(mSyncLock, (int)TimeSpan.FromMinutes(MINUTES_TO_WAIT_INITIAL_PERIOD).TotalMilliseconds))
                {
                    mLog.Info("BackupScheduler thread finishing");
                    return;
                }
            }

            mLog.Info("BackupScheduler thread work starting!");
            // Runs once per thread start, before the daily loop.
            ProcessPendingBackups(SystemDateTime.GetDateTime());

            while (true)
            {
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;
                }

                DateTime utcNow = SystemDateTime.GetDateTime();
                mLog.InfoFormat("Starting backups for date {0:yyyy/MM/dd}", utcNow);

                ProcessTodayBackups(utcNow);

                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;

                    DateTime nowAtTheEnd = SystemDateTime.GetDateTime();
                    // Example: if day 1's backups end at 00:20 on day 2, the wait is skipped and
                    // day 2's schedule is built at once.
                    if (utcNow.Date < nowAtTheEnd.Date)
                    {
                        mLog.WarnFormat("Backups for day {0:yyyy/MM/dd} finished on {1:yyyy/MM/dd}. Won't wait to start processing today's backups!",
                            utcNow, nowAtTheEnd);
                        continue;
                    }

                    int millisecondsUntilNextDay = SleepTime.MillisecondsUntilNextDay(nowAtTheEnd);
                    mLog.InfoFormat("BackupScheduler thread is going to wait for {0:g} until next run",
                        TimeSpan.FromMilliseconds(millisecondsUntilNextDay));
                    // True means Stop pulsed; a timeout means the next day has arrived.
                    if (Monitor.Wait(mSyncLock, millisecondsUntilNextDay))
                    {
                        mLog.Info("BackupScheduler thread finishing...");
                        break;
                    }
                }

                lock (mSyncLock)
                {
                    // Runners whose schedule emptied, or which failed, report IsFinished and are
                    // dropped. Unfinished runners keep running across days.
                    mRunners.RemoveAll(r => r.IsFinished());
                }
            }
        }

        private void ProcessPendingBackups(DateTime utcNow)
        {
            // Today's file is left out of both cleanup and resumption, because ProcessTodayBackups
            // handles it.
            string todayScheduleFile = mStorageFiles.Paths.GetBackupScheduleFile(utcNow);
            try
            {
                // This runs first so the pending list below holds only schedules with targets
                // left.
                ScheduleStorage.DeleteEmptySchedules(
                    mStorageFiles.Paths.GetBackupScheduleFolder(),
                    todayScheduleFile,
                    new CheckEmptyScheduleFile(mStorageFiles));

                List<string> pendingSchedules = ScheduleStorage.GetPendingSchedulesFiles(
                    mStorageFiles.Paths.GetBackupScheduleFolder(),
                    todayScheduleFile);

                foreach (var schedule in pendingSchedules)
                {
                    mLog.DebugFormat("Executing pending backup schedule {0}", schedule);

                    // Collapses all remaining targets of an older schedule into time frame 0, the
                    // first minute of the day. Their original minute keys refer to a day that has
                    // passed.
                    ScheduleFile.SetTimeFrameForAllTargets(
                        mStorageFiles.GetBackupScheduleFile(schedule),
                        FIRST_TIMEFRAME_OF_DAY);

                    DailyBackupRunner runner = new DailyBackupRunner(mStorageFiles, schedule);
                    lock (mSyncLock)
                    {
                        mRunners.Add(runner);
                    }

                    // Each pending schedule gets its own runner and threads. The runner is
                    // registered before it starts so Stop can reach it.
                    runner.Start();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error processing pending backups: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        private void ProcessTodayBackups(DateTime utcNow)
        {
            try
            {
                string todaySchedule = mStorageFiles.Paths.GetBackupScheduleFile(utcNow);
                // An existing file, such as one left by a restart on the same day, is reused as is
                // and not rebuilt.
                if (!File.Exists(todaySchedule))
                {
                    using (var scope = BackupApm.StartDailyScheduleScope())
                    {
                        // Keys are time frames in minutes after midnight; the builder gets
                        // 15-minute buckets and a 7-day activity window.
                        Dictionary<int, List<Storage.BackupTarget>> schedule =
                        BuildDailyBackupSchedule.BuildForDate(
                            mStorageFiles,
                            utcNow,
                            TIME_FRAME_BUCKET_SIZE_MINUTES,
                            ACTIVITY_WINDOW_SIZE_DAYS);

                        // With no activity, no schedule file is written and no runner starts.
                        if (schedule.Count == 0)
                        {
                            mLog.DebugFormat("No activity found for today.");
                            return;
                        }

                        // Create derives its path from the same utcNow through
                        // GetBackupScheduleFile and returns it.
                        todaySchedule = ScheduleFile.Create(
                            schedule,
                            utcNow,
                            mStorageFiles);

                        string scheduleString = GetScheduleString(schedule);
                        scope.Span.SetTag("schedule", scheduleString);

                        mLog.DebugFormat("Created backup schedule {0}", todaySchedule);
                        mLog.DebugFormat("Schedule data: {0}{1}",
                            Environment.NewLine,
                            JsonConvert.SerializeObject(schedule));
                    }
                }

                mLog.DebugFormat("Executing backup schedule {0}", todaySchedule);

                DailyBackupRunner runner = new DailyBackupRunner(
                    mStorageFiles, todaySchedule);

                lock (mSyncLock)
                {
                    mRunners.Add(runner);
                }

                runner.Start();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error processing backup schedule for today: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Example: a key of 90 with 4 targets yields "timeframe 90 (01:30): 4 repos", with the
        /// time in the current culture's short format.
        /// </summary>
        private static string GetScheduleString(
            Dictionary<int, List<Storage.BackupTarget>> schedule)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (int timeFrame in schedule.Keys)
            {
                sb.AppendLine(
                    string.Format(
                        "timeframe {0} ({1}): {2} repos",
                        timeFrame,
                        DateTime.UtcNow.Date.AddMinutes(timeFrame).ToShortTimeString(),
                        schedule[timeFrame].Count));
            }

            return sb.ToString();
        }

        private Thread mThread;
        private bool mbIsFinished;
        private StorageFiles mStorageFiles;
        /// <summary>
        /// Holds the runners started by this scheduler that have not been pruned yet; guarded by
        /// mSyncLock.
        /// </summary>
        private List<DailyBackupRunner> mRunners = new List<DailyBackupRunner>();
        private object mSyncLock = new object();

        private const int TIME_FRAME_BUCKET_SIZE_MINUTES = 15;
        private const int ACTIVITY_WINDOW_SIZE_DAYS = 7;
        private const int FIRST_TIMEFRAME_OF_DAY = 0;
        private const int MINUTES_TO_WAIT_INITIAL_PERIOD = 5;

        private static ILog mLog = LogManager.GetLogger("BackupScheduler");
    }
}

/*
 * Computes, for a given UTC day, which repositories to back up in which time frame of that day.
 * For each organization and repository it first deletes old activity files, skips repositories
 * with no activity file for yesterday, turns each of the last days' files into bucketed counts,
 * then weights and sorts those buckets. The result maps each chosen bucket start, in minutes from
 * midnight, to the targets assigned to it. Deletion goes through SafelyDeleteMemoryMappedFile so
 * StorageFiles closes the file before it is removed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.CM.Server;
using DatalayerFs.Backup.Scheduler.Storage;
using DatalayerFs.WritingActivity;
using DatalayerFs.Serializers;
using Codice.LogWrapper;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    /// <summary>
    /// ASSUMPTIONS:
    /// * The repository writing activities must have been purged by calling WritingActivityPurge
    /// * If a writing activity file is missing, it means that there hasn't been any activity that day
    /// </summary>
    public static class BuildDailyBackupSchedule
    {
        public static Dictionary<int, List<BackupTarget>> BuildForDate(
            StorageFiles storageFiles,
            DateTime utcToday,
            int timeFrameBucketSizeMinutes,
            int activityWindowSizeDays)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            List<TimeFrameList> allTimeFrames = new List<TimeFrameList>();
            foreach (BackupTarget backupTarget in GetAllBackupTargets(storageFiles))
            {
                // Runs for every target, including ones skipped below, and before any file is
                // checked or read, so the checks below see the set of files left after deletion.
                WritingActivityStorage.DeleteOldActivityFiles(
                    backupTarget.OrgId,
                    backupTarget.RepId,
                    utcToday,
                    activityWindowSizeDays,
                    storageFiles.Paths,
                    new SafelyDeleteMemoryMappedFile(storageFiles));

                // A repository with no file for yesterday is left out of the schedule entirely,
                // even if older days had writes.
                if (!HasActivity(storageFiles, backupTarget, utcToday))
                    continue;

                // When yesterday's file exists and the window is at least one day, this list holds
                // at least that day, so the sorted frame list is not empty.
                List<Dictionary<int, uint>> dailyActivities = GetActivityFromLastDays(
                    backupTarget,
                    utcToday,
                    storageFiles,
                    timeFrameBucketSizeMinutes,
                    activityWindowSizeDays);

                Dictionary<int, double> weightedTimeFrames = BuildWeightedTimeFrames.Build(dailyActivities);
                List<int> sortedTimeFrames = SortWeightedTimeFrames.GetSortedTimeFrames(weightedTimeFrames);

                allTimeFrames.Add(new TimeFrameList()
                {
                    BackupTarget = backupTarget,
                    SortedTimeFrames = sortedTimeFrames
                });
            }

            // Each target is placed in the first of its sorted frames, the one with the lowest
            // weighted activity, with ties broken by penalization.
            Dictionary<int, List<BackupTarget>> result = BuildBackupSchedule(allTimeFrames);

            // The count logged is the number of scheduled targets, not the number of time frames.
            mLog.DebugFormat(
                "Scheduled {0} backups for today in {1} ms.",
                allTimeFrames.Count, stopwatch.ElapsedMilliseconds);

            return result;
        }

        static List<Dictionary<int, uint>> GetActivityFromLastDays(
            BackupTarget backupTarget,
            DateTime utcNow,
            StorageFiles storageFiles,
            int timeFrameBucketSizeInMinutes,
            int activityWindowSizeInDays)
        {
            List<Dictionary<int, uint>> result = new List<Dictionary<int, uint>>();

            // Offsets run from 1 to the window size, so today is never read; days without a file
            // are skipped, so the list can be shorter than the window and positions don't map to
            // fixed days (window 7 with files only for days -1 and -3 gives two entries).
            for (int i = 1; i <= activityWindowSizeInDays; i++)
            {
                DateTime date = utcNow.AddDays(-i);

                if (!File.Exists(storageFiles.Paths.GetRepositoryWritingActivityFile(
                    backupTarget.OrgId, backupTarget.RepId, date)))
                    continue;

                IMemoryMappedStorageFile activityFile = storageFiles.GetRepositoryWritingActivityFile(
                    backupTarget.OrgId, backupTarget.RepId, date);

                result.Add(BuildDailyActivityDistribution.Build(
                    RepositoryWritingActivityReader.ReadAll(activityFile),
                    timeFrameBucketSizeInMinutes));
            }

            return result;
        }

        static bool HasActivity(
            StorageFiles storageFiles,
            BackupTarget backupTarget,
            DateTime utcToday)
        {
            string activityFile = storageFiles.Paths.GetRepositoryWritingActivityFile(
                backupTarget.OrgId, backupTarget.RepId, utcToday.AddDays(-1));

            return File.Exists(activityFile);
        }

        static List<BackupTarget> GetAllBackupTargets(StorageFiles storageFiles)
        {
            List<BackupTarget> result = new List<BackupTarget>();

            List<uint> orgIds = Organizations.Get().GetAllOrganizationIds();

            foreach (uint orgId in orgIds)
            {
                foreach (RepId repId in RepositoryQuery.GetRepIdList(orgId, storageFiles))
                {
                    result.Add(new BackupTarget()
                    {
                        OrgId = orgId,
                        RepId = repId
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Groups targets by the frame at index 0 of their sorted list; two targets A and B whose
        /// first frame is 120 give {120: [A, B]}, and frames no target picked get no key.
        /// </summary>
        static Dictionary<int, List<BackupTarget>> BuildBackupSchedule(List<TimeFrameList> timeFrames)
        {
            Dictionary<int, List<BackupTarget>> result = new Dictionary<int, List<BackupTarget>>();

            foreach (TimeFrameList timeFrame in timeFrames)
            {
                int timeFrameForBackup = timeFrame.SortedTimeFrames[0];
                List<BackupTarget> backupList;

                if (!result.TryGetValue(timeFrameForBackup, out backupList))
                {
                    backupList = new List<BackupTarget>();
                    result.Add(timeFrameForBackup, backupList);
                }
                backupList.Add(timeFrame.BackupTarget);
            }

            return result;
        }

        class TimeFrameList
        {
            internal BackupTarget BackupTarget;
            internal List<int> SortedTimeFrames;
        }

        /// <summary>
        /// Closing through StorageFiles first means the file is not deleted while StorageFiles
        /// still holds it open as a mapped file.
        /// </summary>
        class SafelyDeleteMemoryMappedFile : WritingActivityStorage.IDeleteFile
        {
            readonly StorageFiles mStorageFiles;

            public SafelyDeleteMemoryMappedFile(StorageFiles storageFiles)
            {
                mStorageFiles = storageFiles;
            }

            void WritingActivityStorage.IDeleteFile.Delete(string file)
            {
                mStorageFiles.CloseFile(file);
                File.Delete(file);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("BuildDailyBackupSchedule");
    }

}

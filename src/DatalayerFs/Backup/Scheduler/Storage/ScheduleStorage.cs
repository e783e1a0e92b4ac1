/*
 * Stores backup schedules as JSON in locked storage files and finds schedule files on disk. A
 * schedule maps a time frame, in minutes after midnight, to the targets due then. Each public
 * ScheduleFile operation reads the whole file, changes the dictionary in memory and writes all of
 * it back. ScheduleStorage scans a schedule folder, skipping today's file, to delete schedules
 * with no targets left and to list the rest.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Codice.LogWrapper;

namespace DatalayerFs.Backup.Scheduler.Storage
{
    /// <summary>
    /// One repository to back up, stored in a schedule file under the JSON names orgId, repId and
    /// isInProgress.
    /// </summary>
    public class BackupTarget
    {
        [JsonProperty("orgId")]
        public uint OrgId { get; set; }

        [JsonProperty("repId")]
        public Codice.CM.Common.RepId RepId { get; set; }

        /// <summary>
        /// Set when DailyBackupRunner queues the target; cleared for all targets when a runner
        /// starts.
        /// </summary>
        [JsonProperty("isInProgress")]
        public bool IsInProgress { get; set; }
    }

    internal class CheckEmptyScheduleFile : ScheduleStorage.ICheckEmptyScheduleFile
    {
        internal CheckEmptyScheduleFile(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        bool ScheduleStorage.ICheckEmptyScheduleFile.IsEmpty(string scheduleFile)
        {
            var locked = mStorageFiles.GetBackupScheduleFile(scheduleFile);
            // A file counts as empty when its dictionary has no time frames; Remove drops a time
            // frame as soon as its last target goes.
            return ScheduleFile.GetSchedule(locked).Count == 0;
        }

        private readonly StorageFiles mStorageFiles;
    }

    public class ScheduleFile
    {
        public static string Create(
            Dictionary<int, List<BackupTarget>> schedule, 
            DateTime utcDate,
            StorageFiles storageFiles)
        {
            string filePath = storageFiles.Paths.GetBackupScheduleFile(utcDate);
            LockedStorageFile.Create(filePath, 0);

            // The schedule is written through the locked handle for the path just created.
            var locked = storageFiles.GetBackupScheduleFile(filePath);
            Writer.Write(locked, schedule);

            return filePath;
        }

        public static Dictionary<int, List<BackupTarget>> GetSchedule(LockedStorageFile file)
        {
            return Reader.Read(file);
        }

        public static void SetAsInProgress(LockedStorageFile file, List<BackupTarget> backupTargets)
        {
            var schedule = Reader.Read(file);
            // If Reader yields null, the file is left unwritten; the other update methods follow
            // the same rule.
            if (schedule == null)
                return;

            SetAsInProgress(schedule, backupTargets);

            Writer.Write(file, schedule);
        }

        public static void CleanAllIsInProgress(LockedStorageFile file)
        {
            var schedule = Reader.Read(file);
            if (schedule == null)
                return;

            CleanAllIsInProgress(schedule);

            Writer.Write(file, schedule);
        }

        public static void SetTimeFrameForAllTargets(LockedStorageFile file, int timeFrame)
        {
            var schedule = Reader.Read(file);
            if (schedule == null)
                return;

            Dictionary<int, List<BackupTarget>> reschedule =
                SetTimeFrameForAllTargets(schedule, timeFrame);

            Writer.Write(file, reschedule);
        }

        public static void Remove(LockedStorageFile file, BackupTarget backupTarget)
        {
            var schedule = Reader.Read(file);
            if (schedule == null)
                return;

            Remove(schedule, backupTarget);

            Writer.Write(file, schedule);
        }

        /// <summary>
        /// Removes the first entry with the same org id and rep id from each time frame.
        /// </summary>
        private static void Remove(
            Dictionary<int, List<BackupTarget>> schedule,
            BackupTarget backupTarget)
        {
            List<int> emptyTimeFrames = new List<int>();
            foreach (int timeFrame in schedule.Keys)
            {
                List<BackupTarget> targets;
                if (!schedule.TryGetValue(timeFrame, out targets))
                    return;

                int index = targets.FindIndex(
                    b => { return b.OrgId == backupTarget.OrgId && b.RepId.Equals(backupTarget.RepId); });

                if (index >= 0)
                {
                    targets.RemoveAt(index);
                    if (targets.Count == 0)
                    {
                        emptyTimeFrames.Add(timeFrame);
                    }
                }
            }

            // Empty keys are removed after the loop, because changing a Dictionary while
            // enumerating its Keys throws.
            foreach (int emptyTimeFrame in emptyTimeFrames)
            {
                schedule.Remove(emptyTimeFrame);
            }
        }

        private static void SetAsInProgress(
            Dictionary<int, List<BackupTarget>> schedule,
            List<BackupTarget> backupTargets)
        {
            // Targets are matched by RepId alone, across every time frame.
            HashSet<RepId> repIds = new HashSet<RepId>(
                backupTargets.Select(t => { return t.RepId; }));

            foreach (List<BackupTarget> targetsForTimeFrame in schedule.Values)
            {
                foreach (BackupTarget target in targetsForTimeFrame)
                {
                    if (repIds.Contains(target.RepId))
                        target.IsInProgress = true;
                }
            }
        }

        private static void CleanAllIsInProgress(
            Dictionary<int, List<BackupTarget>> schedule)
        {
            foreach (var timeFrameTargets in schedule.Values)
            {
                foreach (var target in timeFrameTargets)
                {
                    target.IsInProgress = false;
                }
            }
        }

        /// <summary>
        /// Example: {0: [a], 45: [b, c]} with time frame 0 gives a new {0: [a, b, c]}. The targets
        /// are the same objects and keep their flags.
        /// </summary>
        private static Dictionary<int, List<BackupTarget>> SetTimeFrameForAllTargets(
            Dictionary<int, List<BackupTarget>> schedule,
            int timeFrame)
        {
            var targets = schedule.Values.SelectMany(t => { return t; });
            return new Dictionary<int, List<BackupTarget>>
            { { timeFrame, targets.ToList() } };
        }

        public static class Writer
        {
            public static void Write(LockedStorageFile file, 
                Dictionary<int, List<BackupTarget>> data)
            {
                PlasticBinaryWriter writer = file.AcquireBinaryWriterForReset();
                try
                {
                    using (BackupApm.StartWriteScheduleScope())
                    {
                        // Newtonsoft writes the int keys as JSON property names such as "45", and
                        // the whole schedule becomes one string.
                        var json = JsonConvert.SerializeObject(data);
                        writer.WriteString(json);
                        file.CommitForReset(writer, true);
                    }
                }
                catch (Exception)
                {
                    // After the rollback the exception is not rethrown, so the caller returns
                    // normally.
                    file.RollbackForReset(writer);
                }
            }
        }

        public static class Reader
        {
            public static Dictionary<int, List<BackupTarget>> 
                Read(LockedStorageFile file)
            {
                long fileLength;
                PlasticBinaryReader reader = file.AcquireBinaryReader(
                    out fileLength);

                try
                {
                    // Reads back the single string that Writer stored and parses it into the same
                    // dictionary shape.
                    return JsonConvert.
                        DeserializeObject<Dictionary<int, List<BackupTarget>>>(
                            reader.ReadString());
                }
                finally
                {
                    // The reader is released even when parsing throws, and the exception still
                    // reaches the caller.
                    file.ReleaseReader(reader);
                }
            }
        }
    }
    
    public class ScheduleStorage
    {
        public interface ICheckEmptyScheduleFile
        {
            bool IsEmpty(string scheduleFile);
        }

        public static void DeleteEmptySchedules(
            string baseDirectory,
            string todayScheduleFile,
            ICheckEmptyScheduleFile emptyChecker)
        {
            if (!Directory.Exists(baseDirectory))
                return;

            foreach (string file in Directory.EnumerateFiles(baseDirectory))
            {
                // This is an exact string comparison, so the enumerated path and today's path must
                // be spelled the same way.
                if (file == todayScheduleFile)
                    continue;

                // An exception from the checker or from File.Delete ends the scan and reaches the
                // caller.
                if (!emptyChecker.IsEmpty(file))
                {
                    continue;
                }

                mLog.DebugFormat("Schedule file {0} is completed. Deleting.", file);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Lists every file in the folder except today's without reading any of them;
        /// BackupScheduler runs DeleteEmptySchedules first. Directory.EnumerateFiles guarantees no
        /// order.
        /// </summary>
        public static List<string> GetPendingSchedulesFiles(
            string baseDirectory,
            string todayScheduleFile)
        {
            List<string> pendingFiles = new List<string>();
            if (!Directory.Exists(baseDirectory))
            {
                return pendingFiles;
            }

            foreach (var file in Directory.EnumerateFiles(baseDirectory))
            {
                if (file == todayScheduleFile)
                    continue;

                pendingFiles.Add(file);
            }

            return pendingFiles;
        }

        private static readonly ILog mLog = LogManager.GetLogger("BackupScheduleStorage");
    }
}

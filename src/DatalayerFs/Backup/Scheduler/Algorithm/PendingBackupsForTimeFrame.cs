/*
 * Lists the targets still due for backup at a given time frame.
 */
using System.Collections.Generic;
using System.Linq;

using DatalayerFs.WritingActivity;
using DatalayerFs.Backup.Scheduler.Storage;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class PendingBackupsForTimeFrame
    {
        public static List<BackupTarget> Get(
            Dictionary<int, List<BackupTarget>> schedule, int timeFrame)
        {
            // Every schedule key at or before timeFrame counts, so targets from earlier frames are
            // still returned; only targets with IsInProgress set are left out.
            return schedule.Keys
                .Where(k => k <= timeFrame)
                .Select(k => schedule[k])
                .SelectMany(l => l)
                .Where(t => !t.IsInProgress)
                .ToList();
        }
    }
}

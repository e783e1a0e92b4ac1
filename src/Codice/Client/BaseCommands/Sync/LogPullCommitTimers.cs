/*
 * Writes one comma-separated line to the "sync-perf" logger: the revision first, then the delta
 * times of eleven sync phases.
 */
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal class LogPullCommitTimers
    {
        static readonly ILog mLogPerf = LogManager.GetLogger("sync-perf");
        internal static void Log(string revision)
        {
            // Placeholder {11} is the revision, so it prints first, and {0} to {10} follow the
            // order of the timer arguments. Adding a phase means adding both an argument and a
            // placeholder.
            mLogPerf.InfoFormat(
                "{11}, {0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}",

                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.GetForeignTrees),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.GetTrees),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.CalculateDiff),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.ApplyChanges),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.GetExternalData),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.UploadData),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.CheckInChanges),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.UpdateTree),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.MapRevisions),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.MapChangeset),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.PullCommits),
                revision);
        }
    }
}

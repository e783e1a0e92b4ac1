/*
 * Adds up elapsed milliseconds and counts for each sync phase in one shared, lazily created
 * instance, and reports the totals as text or to the log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal class SyncTimer
    {
        /// <summary>
        /// Totals for one phase. PreviousTime is the total as it stood before the latest update.
        /// </summary>
        internal class TimerData
        {
            internal int PreviousTime;
            internal int Time;
            internal int Count;
        }

        internal enum SyncTimerTypes
        {
            ConnectForeignSCM,
            GetForeignChangesets,
            PullCommits,
            ApplyChanges,
            CheckInChanges,
            CalculateDiff,
            UploadData,
            GetExternalData,
            GetTrees,
            GetForeignTrees,
            UpdateTree,
            PushCommits,
            GetPartialTrees,
            BuildForeignTrees,
            BlobObjects,
            DownloadRevisionData,
            BuildForeignXlinks,
            MapRevisions,
            MapChangeset,
            SetAttributes
        }

        static SyncTimer mInstance;

        Dictionary<SyncTimerTypes, TimerData> mValues = new Dictionary<SyncTimerTypes, TimerData>();

        internal static SyncTimer Get()
        {
            if (mInstance == null)
            {
                mInstance = new SyncTimer();
            }
            return mInstance;
        }

        /// <summary>
        /// Records one occurrence.
        /// </summary>
        internal void UpdateTimer(SyncTimerTypes timer, int ini)
        {
            UpdateTimer(timer, ini, 1);
        }

        /// <summary>
        /// ini is the Environment.TickCount read when the phase began. For example, ini 1000 with
        /// the clock now at 1250 gives a delta of 250; a previous total of 400 becomes
        /// PreviousTime, and Time becomes 650.
        /// </summary>
        internal void UpdateTimer(SyncTimerTypes timer, int ini, int count)
        {
            int delta = Environment.TickCount - ini;

            TimerData data;
            if (!mValues.TryGetValue(timer, out data))
            {
                data = new TimerData();
                mValues[timer] = data;
            }
            data.PreviousTime = data.Time;
            data.Count += count;
            data.Time += delta;
        }

        /// <summary>
        /// Returns the amount added by the latest update, 250 in the example above, or 0 for a
        /// phase never updated.
        /// </summary>
        internal int GetDeltaTime(SyncTimerTypes timer)
        {
            TimerData data;
            if (!mValues.TryGetValue(timer, out data))
                return 0;

            return data.Time - data.PreviousTime;
        }

        internal void Print()
        {
            mLog.InfoFormat(GetStatistics());
        }

        /// <summary>
        /// One line per updated phase, in enum order, giving the name, total milliseconds and
        /// count. Phases never updated are skipped.
        /// </summary>
        internal string GetStatistics()
        {
            StringBuilder result = new StringBuilder();

            foreach (SyncTimerTypes type in Enum.GetValues(typeof(SyncTimerTypes)))
            {
                TimerData data;
                if (!mValues.TryGetValue(type, out data))
                    continue;

                result.AppendFormat("{0}: {1}ms ({2}) \n",
                    type.ToString(), data.Time, data.Count);
            }

            return result.ToString();
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}

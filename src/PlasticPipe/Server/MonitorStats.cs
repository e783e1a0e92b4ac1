/*
 * Keeps rolling counts of finished calls, processing time and network time, and turns them into
 * totals and averages for monitoring. Add files each call into ten Track ring buffers. Six are
 * keyed by a coarse category (data read, data write, tree load, other) and four by the method's
 * enum value. Each Track holds one column per time unit plus a running total per key, and every
 * read or write first advances the ring to the given time, dropping columns that fall out of the
 * window. GetLastHourData combines hourly totals with still-running calls, GetCurrentData sums
 * across categories and GetMethodList reports per-method counts and averages.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.Server
{
    public class MonitorStats
    {
        /// <summary>
        /// Each call adds 1 to the call tracks and its times to the time tracks, at both per-second
        /// and per-minute granularity. Every track receives the same now, so all windows advance
        /// consistently. The per-method tracks use the enum value cast to byte as a row, which must
        /// be below the number of enum members they were sized for.
        /// </summary>
        public void Add(
            PlasticMethodCall methodCall,
            int procTimeMsec,
            int networkTimeMsec,
            DateTime now)
        {
            CallType callType = GetCallType(methodCall.Name);

            //update per-minute (1 sec will be part of the column)
            mLastMinuteCalls.Operation(now, (int)callType, 1);
            mLastMinuteProcTime.Operation(now, (int)callType, procTimeMsec);

            mLastHourCalls.Operation(now, (int)callType, 1);
            mLastHourProcTime.Operation(now, (int)callType, procTimeMsec);

            mLastMinuteNetworkTime.Operation(now, (int)callType, networkTimeMsec);
            mLastHourNetworkTime.Operation(now, (int)callType, networkTimeMsec);


            mLastMinuteCallsPerMethod.Operation(now, (byte)methodCall.Name, 1);
            mLastMinuteProcTimePerMethod.Operation(now, (byte)methodCall.Name, procTimeMsec);

            mLastHourCallsPerMethod.Operation(now, (byte)methodCall.Name, 1);
            mLastHourProcTimePerMethod.Operation(now, (byte)methodCall.Name, procTimeMsec);
        }

        /// <summary>
        /// Starts from the hourly totals per category, then adds each running call's elapsed time
        /// as if it had finished now. Other is then widened to include every category, so
        /// RequestAvgTime and RequestCalls cover all calls. LoadIndex is that grand total in ms
        /// divided by the ms in an hour: 1,800,000 ms of combined work gives 0.5.
        /// </summary>
        public Data GetLastHourData(List<PlasticMethodCall> runningMethodCalls, DateTime now)
        {
            int[] totalCalls = mLastHourCalls.GetTotals(now);
            int[] totalProcTimes = mLastHourProcTime.GetTotals(now);

            int getDataTotalTime = totalProcTimes[(int)CallType.GetData];
            int getDataCalls = totalCalls[(int)CallType.GetData];

            int insertDataTotalTime = totalProcTimes[(int)CallType.InsertData];
            int insertDataCalls = totalCalls[(int)CallType.InsertData];

            int loadTreeTotalTime = totalProcTimes[(int)CallType.LoadTree];
            int loadTreeCalls = totalCalls[(int)CallType.LoadTree];

            int otherTotalTime = totalProcTimes[(int)CallType.Other];
            int otherCalls = totalCalls[(int)CallType.Other];

            // Classification mirrors GetCallType, and the first matching category wins because of
            // the continue statements.
            foreach (PlasticMethodCall runningMethod in runningMethodCalls)
            {
                if (IsGetDataCall(runningMethod.Name))
                {
                    getDataTotalTime += GetTime(runningMethod, now);
                    getDataCalls++;
                    continue;
                }

                if (IsInsertDataCall(runningMethod.Name))
                {
                    insertDataTotalTime += GetTime(runningMethod, now);
                    insertDataCalls++;
                    continue;
                }

                if (IsLoadTreeCall(runningMethod.Name))
                {
                    loadTreeTotalTime += GetTime(runningMethod, now);
                    loadTreeCalls++;
                    continue;
                }

                otherTotalTime += GetTime(runningMethod, now);
                otherCalls++;
            }

            // After these two statements, otherTotalTime and otherCalls hold totals over all four
            // categories, not only Other.
            otherTotalTime +=
                getDataTotalTime + insertDataTotalTime + loadTreeTotalTime;

            otherCalls +=
                getDataCalls + insertDataCalls + loadTreeCalls;

            return new Data(
                GetAvgTime(otherTotalTime, otherCalls), otherCalls,
                GetAvgTime(getDataTotalTime, getDataCalls), getDataCalls,
                GetAvgTime(insertDataTotalTime, insertDataCalls), insertDataCalls,
                GetAvgTime(loadTreeTotalTime, loadTreeCalls), loadTreeCalls,
                otherTotalTime / (double)MillisecondsInAnHour);
        }

        /// <summary>
        /// Each figure sums every category of the matching track. Hour tracks hold one column per
        /// minute and minute tracks one per second, and the times are totals in ms, not averages.
        /// </summary>
        public CurrentData GetCurrentData(DateTime now)
        {
            CurrentData currData = new CurrentData();

            currData.LastHourRequestCount = mLastHourCalls.GetTotal(now);
            currData.LastMinuteRequestCount = mLastMinuteCalls.GetTotal(now);
            currData.LastHourProcTime = mLastHourProcTime.GetTotal(now);
            currData.LastMinuteProcTime = mLastMinuteProcTime.GetTotal(now);
            currData.LastHourNetworkTime = mLastHourNetworkTime.GetTotal(now);
            currData.LastMinuteNetworkTime = mLastMinuteNetworkTime.GetTotal(now);

            return currData;
        }

        /// <summary>
        /// Produces one entry per enum member in index order. Casting the index back to
        /// PlasticMethods assumes the members' values run from 0 to count-1. Averages stay 0 when
        /// there were no requests, which avoids dividing by zero.
        /// </summary>
        public MethodList GetMethodList(DateTime now)
        {
            int[] lastHourCallCounts = mLastHourCallsPerMethod.GetTotals(now);
            int[] lastMinCallCounts = mLastMinuteCallsPerMethod.GetTotals(now);

            int[] lastHourProcTimes = mLastHourProcTimePerMethod.GetTotals(now);
            int[] lastMinProcTimes = mLastMinuteProcTimePerMethod.GetTotals(now);

            MethodList methodList = new MethodList();
            methodList.Items = new List<MethodInfo>(lastHourCallCounts.Length);

            for (int i = 0; i < lastHourCallCounts.Length; i++)
            {
                MethodInfo methodInfo = new MethodInfo();
                methodInfo.MethodName = (PlasticMethods)i;

                methodInfo.LastHourRequestCount = lastHourCallCounts[i];
                methodInfo.LastMinRequestCount = lastMinCallCounts[i];

                methodInfo.LastHourProcessTimeMsec = lastHourProcTimes[i];
                methodInfo.LastMinProcessTimeMsec = lastMinProcTimes[i];

                if (methodInfo.LastHourRequestCount > 0)
                {
                    methodInfo.LastHourProcAvg = methodInfo.LastHourProcessTimeMsec / (double)methodInfo.LastHourRequestCount;
                }

                if (methodInfo.LastMinRequestCount > 0)
                {
                    methodInfo.LastMinProcAvg = methodInfo.LastMinProcessTimeMsec / (double)methodInfo.LastMinRequestCount;
                }

                methodList.Items.Add(methodInfo);
            }

            return methodList;
        }

        /// <summary>
        /// Checks run in the order GetData, InsertData, LoadTree, and anything that matches none of
        /// them is Other.
        /// </summary>
        CallType GetCallType(PlasticMethods methodCallName)
        {
            if (IsGetDataCall(methodCallName))
                return CallType.GetData;

            if (IsInsertDataCall(methodCallName))
                return CallType.InsertData;

            if (IsLoadTreeCall(methodCallName))
                return CallType.LoadTree;

            return CallType.Other;
        }

        static bool IsGetDataCall(PlasticMethods methodCallName)
        {
            return methodCallName == PlasticMethods.GetObjectData
                || methodCallName == PlasticMethods.GetObjectsData;
        }

        static bool IsInsertDataCall(PlasticMethods methodCallName)
        {
            return methodCallName == PlasticMethods.SetObjectData
                || methodCallName == PlasticMethods.SetObjectsData
                || methodCallName == PlasticMethods.ReplicationSetObjectData;
        }

        static bool IsLoadTreeCall(PlasticMethods methodCallName)
        {
            switch (methodCallName)
            {
                case PlasticMethods.GetChangesetTree:
                case PlasticMethods.GetChangesetCloakedTree:
                case PlasticMethods.GetChangesetTreeForRevision:
                case PlasticMethods.GetChangesetTreeForRevisionByRevSpec:
                case PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec:
                case PlasticMethods.GetPartialChangesetTree:
                case PlasticMethods.GetChangesetTreeForVirtualRevision:
                    return true;
            }

            return false;
        }

        // --- Global

        //LoadTime duration related...
        static int GetTime(
            PlasticMethodCall methodCall, DateTime endDate)
        {
            // Elapsed time of a call up to endDate, truncated to whole milliseconds; used here
            // only for calls that have not ended.
            return (int)methodCall.GetTime(endDate).TotalMilliseconds;
        }

        /// <summary>
        /// With no calls this returns totalTime unchanged. Otherwise it rounds half to even: 1000
        /// ms over 3 calls gives 333.33, which becomes 333, and 5 ms over 2 calls gives 2.5, which
        /// becomes 2.
        /// </summary>
        static int GetAvgTime(int totalTime, int callsCount)
        {
            if (callsCount == 0)
                return totalTime;

            return (int)Math.Round(((float)totalTime) / ((float)callsCount));
        }

        // --- Time tracking

        //time that averages the calls per second (for the last minute)
        Track mLastMinuteCalls =
            new Track(
                (int)CallType.Other + 1,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameSecond,
                SecondsBetween);
        /// <summary>
        /// Category tracks are sized CallType.Other + 1, giving one row per CallType member.
        /// </summary>
        Track mLastMinuteProcTime =
            new Track(
                (int)CallType.Other + 1,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameSecond,
                SecondsBetween);
        Track mLastMinuteNetworkTime =
            new Track(
                (int)CallType.Other + 1,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameSecond,
                SecondsBetween);

        //time that averages the calls per minute (for the last hour)
        Track mLastHourCalls =
            new Track(
                (int)CallType.Other + 1,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameMinute,
                MinutesBetween);
        /// <summary>
        /// Same column count as the minute tracks, but each column spans one minute, so the window
        /// covers that many minutes.
        /// </summary>
        Track mLastHourProcTime =
            new Track(
                (int)CallType.Other + 1,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameMinute,
                MinutesBetween);
        Track mLastHourNetworkTime =
            new Track(
                (int)CallType.Other + 1,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameMinute,
                MinutesBetween);

        //time that averages the calls per second (for the last minute)
        Track mLastMinuteCallsPerMethod =
            new Track(
                Enum.GetValues(typeof(PlasticMethods)).Length,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameSecond,
                SecondsBetween);
        /// <summary>
        /// Per-method tracks have one row per PlasticMethods member, indexed by the member's value.
        /// </summary>
        Track mLastMinuteProcTimePerMethod =
            new Track(
                Enum.GetValues(typeof(PlasticMethods)).Length,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameSecond,
                SecondsBetween);

        //time that averages the calls per minute (for the last hour)
        Track mLastHourCallsPerMethod =
            new Track(
                Enum.GetValues(typeof(PlasticMethods)).Length,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameMinute,
                MinutesBetween);
        Track mLastHourProcTimePerMethod =
            new Track(
                Enum.GetValues(typeof(PlasticMethods)).Length,
                Codice.Utils.CmConstants.MinuteInSecs,
                SameMinute,
                MinutesBetween);

        /// <summary>
        /// The values double as row indexes into the category tracks, so Other must stay last for
        /// the CallType.Other + 1 sizing to hold.
        /// </summary>
        enum CallType
        {
            GetData,
            InsertData,
            LoadTree,
            Other
        }

        /// <summary>
        /// Compares calendar fields down to the second, so two times within the same second share a
        /// column; sub-second parts and DateTimeKind are ignored.
        /// </summary>
        static bool SameSecond(DateTime one, DateTime two)
        {
            return one.Year == two.Year
                && one.Month == two.Month
                && one.Day == two.Day
                && one.Hour == two.Hour
                && one.Minute == two.Minute
                && one.Second == two.Second;
        }

        /// <summary>
        /// Rounds rather than truncates. 10:00:00.900 to 10:00:01.100 is 0.2 s, which rounds to 0,
        /// so the column does not advance even though the second changed; 1.6 s rounds to 2.
        /// </summary>
        static int SecondsBetween(DateTime one, DateTime two)
        {
            return (int)Math.Round((two - one).TotalSeconds);
        }

        static bool SameMinute(DateTime one, DateTime two)
        {
            return one.Year == two.Year
                && one.Month == two.Month
                && one.Day == two.Day
                && one.Hour == two.Hour
                && one.Minute == two.Minute;
        }

        /// <summary>
        /// Same rounding in minutes: times 90 s apart give 1.5, which Math.Round turns into 2.
        /// </summary>
        static int MinutesBetween(DateTime one, DateTime two)
        {
            return (int)Math.Round((two - one).TotalMinutes);
        }

        const int MillisecondsInAnHour = 3600000;

        /// <summary>
        /// Result of GetLastHourData. RequestAvgTime and RequestCalls cover all categories, and
        /// averages are in whole milliseconds.
        /// </summary>
        public class Data
        {
            public readonly int RequestAvgTime;
            public readonly int RequestCalls;

            public readonly int GetDataAvgTime;
            public readonly int GetDataCalls;

            public readonly int InsertDataAvgTime;
            public readonly int InsertDataCalls;

            public readonly int LoadTreeAvgTime;
            public readonly int LoadTreeCalls;

            public readonly double LoadIndex;

            public Data(
                int requestAvgTime,
                int requestCalls,
                int getDataAvgTime,
                int getDataCalls,
                int insertDataAvgTime,
                int insertDataCalls,
                int loadTreeAvgTime,
                int loadTreeCalls,
                double loadIndex)
            {
                RequestAvgTime = requestAvgTime;
                RequestCalls = requestCalls;
                GetDataAvgTime = getDataAvgTime;
                GetDataCalls = getDataCalls;
                InsertDataAvgTime = insertDataAvgTime;
                InsertDataCalls = insertDataCalls;
                LoadTreeAvgTime = loadTreeAvgTime;
                LoadTreeCalls = loadTreeCalls;
                LoadIndex = loadIndex;
            }
        }

        /// <summary>
        /// Totals across all categories; processing and network times are sums in milliseconds.
        /// </summary>
        public class CurrentData
        {
            public int LastHourRequestCount;
            public long LastMinuteRequestCount;

            public int LastHourProcTime;
            public int LastMinuteProcTime;

            public int LastHourNetworkTime;
            public int LastMinuteNetworkTime;
        }

        public class MethodList
        {
            public List<MethodInfo> Items;
        }

        /// <summary>
        /// Per-method figures for GetMethodList; the averages are milliseconds per request and stay
        /// 0 when the matching count is 0.
        /// </summary>
        public class MethodInfo
        {
            public PlasticMethods MethodName;

            public int LastHourRequestCount;
            public int LastMinRequestCount;

            public int LastHourProcessTimeMsec;
            public int LastMinProcessTimeMsec;

            public double LastHourProcAvg;
            public double LastMinProcAvg;
        }

        /// <summary>
        /// A ring of time columns per key, with running totals, so a window total is read in
        /// O(keys) without summing columns. Every public member locks the instance and advances the
        /// ring to the supplied time before reading or writing.
        /// </summary>
        public class Track
        {
            public Track(
                int dimensions,
                int timeColumns,
                Func<DateTime, DateTime, bool> areSameTimeFunc,
                Func<DateTime, DateTime, int> unitsBetweenFunc)
            {
                // Rows are keys; columns are the time units inside the window.
                mTrack = new int[dimensions, timeColumns];
                mTotals = new int[dimensions];
                mAreSameTimeFunc = areSameTimeFunc;
                mUnitsBetweenFunc = unitsBetweenFunc;
            }

            /// <summary>
            /// Advances the ring to now, then adds amount to both the current column and the
            /// running total of the given row, which must be a valid row index.
            /// </summary>
            public void Operation(DateTime now, int operation, int amount)
            {
                lock (this)
                {
                    ChangeToDifferentTime(now);

                    mTrack[operation, mColumn] += amount;
                    mTotals[operation] += amount;
                }
            }

            /// <summary>
            /// Returns a copy, so callers cannot alter the totals and are unaffected by later
            /// updates.
            /// </summary>
            internal int[] GetTotals(DateTime now)
            {
                lock (this)
                {
                    ChangeToDifferentTime(now);

                    int[] result = new int[mTotals.Length];

                    Array.Copy(mTotals, result, mTotals.Length);

                    return result;
                }
            }

            /// <summary>
            /// Sums the totals of all keys: totals of 3, 0, 2 and 5 give 10.
            /// </summary>
            public int GetTotal(DateTime now)
            {
                lock (this)
                {
                    ChangeToDifferentTime(now);

                    int result = 0;
                    for (int i = 0; i < mTotals.Length; i++)
                    {
                        result += mTotals[i];
                    }

                    return result;
                }
            }

            /// <summary>
            /// Example with 5 columns, already full and at column 4: a move of 2 units steps to
            /// column 0 and then 1. At each step it subtracts that column from the totals and
            /// zeroes it before reuse.
            /// </summary>
            void ChangeToDifferentTime(DateTime now)
            {
                // The first use only records the time and leaves the column at 0.
                if (mPrevTime == DateTime.MinValue)
                {
                    mPrevTime = now;
                    return;
                }

                //nothing to change
                if (mAreSameTimeFunc(mPrevTime, now))
                    return;

                // something changed, advance one
                int timeUnitsBetween = mUnitsBetweenFunc(mPrevTime, now);
                // The previous time moves even when the rounded difference is 0 or negative; in
                // that case the loop below does nothing and new amounts stay in the current
                // column.
                mPrevTime = now;

                // A gap longer than the window clears every column and total and restarts at
                // column 0. A gap exactly equal to the window walks the full ring instead.
                if (timeUnitsBetween > mTrack.GetLength(1))
                {
                    mColumn = 0;

                    for (int i = 0; i < mTrack.GetLength(0); i++)
                    {
                        mTotals[i] = 0;

                        for (int column = 0; column < mTrack.GetLength(1); column++)
                            mTrack[i, column] = 0;
                    }
                    return;
                }

                // Once the ring has wrapped, the column being entered holds the oldest data, so it
                // is expired. Before the first wrap, the columns ahead are still zero and nothing
                // needs subtracting.
                for (int i = 0; i < timeUnitsBetween; i++)
                {
                    mColumn++;
                    if (mColumn == mTrack.GetLength(1))
                    {
                        mbFull = true;
                        mColumn = 0;
                    }

                    if (!mbFull)
                        continue;

                    for (int j = 0; j < mTrack.GetLength(0); j++)
                    {
                        mTotals[j] -= mTrack[j, mColumn];

                        // Clamps at zero so a total never goes negative.
                        if (mTotals[j] < 0)
                            mTotals[j] = 0;

                        mTrack[j, mColumn] = 0;
                    }
                }
            }

            /// <summary>
            /// Column currently receiving additions.
            /// </summary>
            int mColumn = 0;

            /// <summary>
            /// Set at the first wrap; until then no column needs expiring.
            /// </summary>
            bool mbFull = false;

            int[,] mTrack;

            int[] mTotals;

            /// <summary>
            /// MinValue means no time has been seen yet.
            /// </summary>
            DateTime mPrevTime = DateTime.MinValue;

            Func<DateTime, DateTime, bool> mAreSameTimeFunc;
            Func<DateTime, DateTime, int> mUnitsBetweenFunc;
        }
    }
}

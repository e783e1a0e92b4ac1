/*
 * Writes human-readable diagnostic reports about the running server to an IPrinter supplied at
 * construction. The reports cover process memory and CPU figures, thread-pool availability, active
 * method calls, client network connections and garbage collector counts. They also cover
 * per-organization cache sizes, buffer pool and performance counter listings, and the sources
 * registered with ExtendedServerStatsRegister. Each public Print method is independent and writes
 * one section, most of them preceded by a blank line, so callers choose which sections to emit and
 * in what order. Figures are read from live shared state at print time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using PlasticPipe.Server;
using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;

namespace Codice.CM.Server
{
    public class ServerStatsPrinter
    {
        public ServerStatsPrinter(IPrinter printer)
        {
            mPrinter = printer;
        }

        public void PrintProcessInfo()
        {
            Process lProcess = Process.GetCurrentProcess();

            if (lProcess == null)
                return;

            // The name column is left-aligned in 25 characters and the value right-aligned in 20.
            // The Mb variant adds thousands grouping and two decimals, so 1,610,612,736 bytes
            // (1536 after GetMb) prints as 1,536.00 Mb.
            string lRowFormat = "{0, -25}\t{1,20}";
            string lMbFormat = "{0, -25}\t{1,20:0,0.00} Mb";

            mPrinter.Print("PROCESS INFO");
            mPrinter.Print(lRowFormat, "Entry", "Value");
            mPrinter.Print("========================\t=======================");
            mPrinter.Print(lRowFormat, "Proc Id", lProcess.Id);
            mPrinter.Print(lRowFormat, "Handle count", lProcess.HandleCount);
            mPrinter.Print(lRowFormat, "Thread count", lProcess.Threads.Count);
            mPrinter.Print(lMbFormat, "Non paged system mem", GetMb(lProcess.NonpagedSystemMemorySize64));
            mPrinter.Print(lMbFormat, "Paged mem size", GetMb(lProcess.PagedMemorySize64));
            mPrinter.Print(lMbFormat, "Paged system mem size", GetMb(lProcess.PagedSystemMemorySize64));
            mPrinter.Print(lMbFormat, "Peak paged mem size", GetMb(lProcess.PeakPagedMemorySize64));
            mPrinter.Print(lMbFormat, "Peak virtual mem size", GetMb(lProcess.PeakVirtualMemorySize64));
            mPrinter.Print(lMbFormat, "Peak working set", GetMb(lProcess.PeakWorkingSet64));
            mPrinter.Print(lMbFormat, "Private mem size", GetMb(lProcess.PrivateMemorySize64));
            mPrinter.Print(lMbFormat, "Virtual mem size", GetMb(lProcess.VirtualMemorySize64));
            mPrinter.Print(lMbFormat, "Working set", GetMb(lProcess.WorkingSet64));
            mPrinter.Print(lRowFormat, "Start time", lProcess.StartTime);
            mPrinter.Print(lRowFormat, "Privileged proc time", lProcess.PrivilegedProcessorTime);
            mPrinter.Print(lRowFormat, "User proc time", lProcess.UserProcessorTime);
            mPrinter.Print(lRowFormat, "Total proc time", lProcess.TotalProcessorTime);

            // GetAvailableThreads reports how many more worker and IO completion threads the pool
            // can use before reaching its maximum, not how many exist.
            int lFreeWorkerThreads;
            int lFreeIOThreads;
            ThreadPool.GetAvailableThreads(out lFreeWorkerThreads, out lFreeIOThreads);

            mPrinter.Print(lRowFormat, "Free worker threads", lFreeWorkerThreads);
            mPrinter.Print(lRowFormat, "Free IO threads", lFreeIOThreads);
        }

        public void PrintMethodCalls()
        {
            mPrinter.Print("");

            // This list is only used to choose between the empty message and the full listing, and
            // to print the total. PrintMethodCallsNoHeader fetches the running calls again for the
            // rows.
            List<PlasticMethodCall> lCalls = CallLog.GetRunningMethodCalls();

            if (lCalls == null || lCalls.Count == 0)
            {
                mPrinter.Print("NO ACTIVE METHOD CALLS");
                return;
            }

            mPrinter.Print("ACTIVE METHOD CALLS");
            PrintMethodCallsNoHeader();
            mPrinter.Print("Total calls: " + lCalls.Count.ToString());
            mPrinter.Print(WorkerThreadPool.Get().GetStatus());
        }

        /// <summary>
        /// Prints the column header and one row per running call, without the section title, so it
        /// can be used on its own. It prints nothing at all when there are no calls.
        /// </summary>
        public void PrintMethodCallsNoHeader()
        {
            List<PlasticMethodCall> lCalls = CallLog.GetRunningMethodCalls();

            if (lCalls == null || lCalls.Count == 0)
                return;

            string lHeaderFormat =
                "{0,-40} {1, 8} {2,-15} {3, -8}  {4, -8} {5, -7}  {6, -8}  {7,-4} {8}";

            mPrinter.Print(lHeaderFormat,
                "Name", "Request", "IP", "Time", "Thread",
                "Status", "Protocol", "Sec", "User");

            // Rows have one more placeholder than the header: the tenth adds the aborting note
            // after the user name, or nothing. Colons in the time pattern are escaped, as custom
            // time formats require.
            string lRowFormat =
                "{0,-40} {1,8} {2,-15} {3:hh\\:mm\\:ss}  {4, -8} {5, -7}  {6,-8}  {7,-4} {8} {9}";

            // A single timestamp is captured so the sort and every printed elapsed time are
            // measured against the same instant, keeping the order consistent with the printed
            // times.
            DateTime now = DateTime.Now;

            // The comparison is reversed (c2 against c1), so the longest-running calls come first.
            lCalls.Sort((c1, c2) => c2.GetTime(now).CompareTo(c1.GetTime(now)));

            foreach (PlasticMethodCall lCall in lCalls)
            {
                mPrinter.Print(lRowFormat,
                    lCall.Name,
                    lCall.RequestId,
                    lCall.ClientAddress,
                    lCall.GetTime(now),
                    lCall.Thread,
                    lCall.CurrentStatus,
                    lCall.IsPlasticProtocolCall ? "Plastic" : "Remoting",
                    lCall.IsSslCall ? "SSL" : "None",
                    lCall.UserName,
                    lCall.AbortedClientConnectionClosed ?
                        " - aborting - client conn closed" : "");
            }
        }

        public void PrintConnections()
        {
            mPrinter.Print("");

            // Same shape as PrintMethodCalls: an empty message, or else the title, the rows from
            // PrintConnectionsNoHeader, and a total taken from this fetch.
            List<ConnectionFromClientList.IConnection> lConnections =
                ConnectionFromClientList.GetConnections();

            if (lConnections == null || lConnections.Count == 0)
            {
                mPrinter.Print("NO NETWORK CONNECTONS");
                return;
            }

            mPrinter.Print("NETWORK CONNECTIONS");
            PrintConnectionsNoHeader();
            mPrinter.Print("Total connections: {0}", lConnections.Count);
        }

        public void PrintConnectionsNoHeader()
        {
            List<ConnectionFromClientList.IConnection> lConnections =
                ConnectionFromClientList.GetConnections();

            if (lConnections == null || lConnections.Count == 0)
                return;

            string lFormat = "{0, -7} {1, -20} {2, -20} {3, -8} {4, -8} {5, -8} {6, 8}";

            mPrinter.Print(lFormat,
                "id", "port", "from", "status", "since", "alive", "requests");

            // Oldest connection first, by creation date.
            lConnections.Sort(
                (c1, c2) => c1.GetDateCreated().CompareTo(c2.GetDateCreated()));

            // The row format right-aligns the id in its 7 columns while the header left-aligns it;
            // other columns keep the header widths. The since column is the time spent in the
            // current status, and alive is the time since the connection was created.
            lFormat = "{0, 7} {1, -20} {2, -20} {3, -8} {4, -8} {5, -8} {6, 8}";

            foreach (ConnectionFromClientList.IConnection lConnection in lConnections)
            {
                mPrinter.Print(lFormat,
                    lConnection.GetId(),
                    lConnection.GetLocalEndPoint(),
                    lConnection.GetClientAddress(),
                    lConnection.GetCurrentStatus(),
                    GetNiceSpan(DateTime.Now - lConnection.GetDateEnteredCurrentStatus()),
                    GetNiceSpan(DateTime.Now - lConnection.GetDateCreated()),
                    lConnection.GetRequestAttendedCount());
            }
        }

        /// <summary>
        /// Formats a span as hours:minutes:seconds, using TotalHours so hours do not wrap at a day:
        /// 1 day 2 h 5 min 3 s gives 26:05:03. Fractional hours are dropped by the int cast.
        /// </summary>
        static string GetNiceSpan(TimeSpan span)
        {
            return string.Format("{0:00}:{1:00}:{2:00}",
                (int)span.TotalHours, span.Minutes, span.Seconds);
        }

        public void PrintGCUsage()
        {
            mPrinter.Print("");
            mPrinter.Print("GARBAGE COLLECTOR USAGE");
            mPrinter.Print("=======  ================");
            mPrinter.Print("GC-Gen0  {0,16}", GC.CollectionCount(0));
            mPrinter.Print("GC-Gen1  {0,16}", GC.CollectionCount(1));
            mPrinter.Print("GC-Gen2  {0,16}", GC.CollectionCount(2));
            // Passing false returns the current allocation estimate without forcing a collection
            // first.
            mPrinter.Print("GC total memory {0:0,0.00} Mb", GetMb(GC.GetTotalMemory(false)));
        }

        public void PrintUserStats()
        {
            mPrinter.Print("");
            mPrinter.Print("USER STATS");
            mPrinter.Print(TransferStats.GetStats());
        }

        public void PrintNumClientConnections()
        {
            mPrinter.Print("");
            mPrinter.Print("ACTIVE CLIENT CONNECTIONS: {0}",
                ConnectionFromClientList.GetCount());
        }

        /// <summary>
        /// Runs PrintOrganizationCaches once for each organization that OrganizationContext passes,
        /// so the cache table is repeated per organization.
        /// </summary>
        public void PrintCaches()
        {
            OrganizationContext.ExecuteActionForAllOrganizations(
                new OrganizationContext.OrganizationAction(PrintOrganizationCaches));
        }

        public void PrintBufferPoolStats()
        {
            List<string> lStats = FlexibleBufferPool.Shared.GetStats();

            mPrinter.Print("");

            foreach (string lLine in lStats)
                mPrinter.Print(lLine);
        }

        public void PrintExtendedStats()
        {
            ExtendedServerStatsRegister.PrintExtendedStats(mPrinter);
        }

        /// <summary>
        /// A null or empty organization name skips the Organization line and prints the table
        /// alone. A cache with a simple count takes one row. Otherwise its name is printed alone,
        /// followed by an indented row per counter. The 2-space indent plus a 38-wide name keeps
        /// those counts in the same column as the 40-wide rows.
        /// </summary>
        void PrintOrganizationCaches(string organization)
        {
            if (!string.IsNullOrEmpty(organization))
                mPrinter.Print("Organization: {0}", organization);

            IList<IBaseCache> lCaches = CacheManager.GetAll();

            mPrinter.Print("{0,-40}\t{1}", "Cache name", "Count");
            mPrinter.Print("========================================\t===============");

            foreach (IBaseCache lCache in lCaches)
            {
                CacheCount lCount = lCache.GetCount();

                if (lCount.IsSimpleCount())
                {
                    mPrinter.Print("{0,-40}\t{1, 15}",
                        lCache.GetName(), lCount.GetSimpleCount());
                    continue;
                }

                mPrinter.Print("{0,-40}", lCache.GetName());

                foreach (CacheCount.Entry lEntry in lCount.GetCounters())
                {
                    mPrinter.Print("  {0,-38}\t{1, 15}", lEntry.Name, lEntry.Count);
                }
            }
        }

        internal void PrintCounters()
        {
            mPrinter.Print("");
            mPrinter.Print("PERFORMANCE COUNTERS:");
            mPrinter.Print("===============================");

            // When the list is null, only the section header is printed. A name whose counter Find
            // cannot resolve is still printed, just without its values.
            List<string> lCounterNames = PerformanceCounters.Get().List();

            if (lCounterNames == null)
                return;

            foreach (string lCounterName in lCounterNames)
            {
                mPrinter.Print(lCounterName);

                IPerformanceCounter lCounter = PerformanceCounters.Get().Find(lCounterName);

                if (lCounter == null)
                    continue;

                mPrinter.Print(lCounter.Print());
            }
        }

        internal void PrintVersion()
        {
            // Reads the version of the assembly that contains ServerStatsPrinter.
            string lVersion =
                typeof(ServerStatsPrinter).Assembly.GetName().Version.ToString();

            mPrinter.Print("PLASTIC SCM SERVER VERSION: {0}", lVersion);
        }

        /// <summary>
        /// Converts bytes to megabytes by dividing by 1024 twice in float: 1,572,864 bytes gives
        /// 1.5.
        /// </summary>
        float GetMb(long val)
        {
            return val / 1024f / 1024f;
        }

        IPrinter mPrinter;
    }
}

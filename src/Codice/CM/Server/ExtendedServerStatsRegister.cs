/*
 * Keeps a process-wide list of extra statistics sources that other components register.
 * PrintExtendedStats asks each source, in registration order, to write to the printer it is given.
 */
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public static class ExtendedServerStatsRegister
    {
        public interface IExtendedServerStats
        {
            void PrintStats(IPrinter printer);
        }

        public static void RegisterExtendedServerStats(IExtendedServerStats serverStats)
        {
            lock (mSyncLock)
            {
                mExtendedServerStatsRegister.Add(serverStats);
            }
        }

        internal static void PrintExtendedStats(IPrinter printer)
        {
            // The lock is held for the whole loop, so a registration made while stats are printing
            // waits until every source has printed.
            lock (mSyncLock)
            {
                foreach (IExtendedServerStats lServerStats in mExtendedServerStatsRegister)
                    lServerStats.PrintStats(printer);
            }
        }

        static readonly List<IExtendedServerStats> mExtendedServerStatsRegister =
            new List<IExtendedServerStats>();

        static readonly object mSyncLock = new object();
    }
}

/*
 * Registry, created lazily, that maps names to performance counters. The first counter registered
 * under a name wins, and later ones with the same name are ignored. Find returns null for unknown
 * names, and List returns a copy of the names that callers can change freely.
 */
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public class PerformanceCounters
    {
        public static PerformanceCounters Get()
        {
            if (mInstance == null)
                mInstance = new PerformanceCounters();

            return mInstance;
        }

        public void Register(string name, IPerformanceCounter counter)
        {
            if (mCounters.ContainsKey(name))
                return;

            mCounters.Add(name, counter);
        }

        public IPerformanceCounter Find(string name)
        {
            if (!mCounters.ContainsKey(name))
                return null;

            return mCounters[name];
        }

        public List<string> List()
        {
            List<string> result = new List<string>();

            foreach (string counter in mCounters.Keys)
            {
                result.Add(counter);
            }

            return result;
        }

        static PerformanceCounters mInstance;

        Dictionary<string, IPerformanceCounter> mCounters =
            new Dictionary<string, IPerformanceCounter>();
    }
}

/*
 * Records elapsed ticks per name: Start stores the current tick count, Stop replaces it with the
 * difference, so Get returns elapsed milliseconds only after Stop.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe
{
    class CodeTimer
    {
        internal void Start(string name)
        {
            // Dictionary.Add throws if the name is already present, so a name can be started only
            // once per instance.
            mTimers.Add(name, Environment.TickCount);
        }

        internal int Stop(string name)
        {
            mTimers[name] = Environment.TickCount - mTimers[name];
            return mTimers[name];
        }

        internal int Get(string name)
        {
            return mTimers[name];
        }

        Dictionary<string, int> mTimers = new Dictionary<string, int>();
    }

}

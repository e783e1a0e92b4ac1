/*
 * Shifts the UTC timestamps of replicated objects in place by a fixed offset, and a zero offset
 * leaves the list untouched. For example, an offset of minus two hours moves 10:00 to 08:00.
 */
using System;
using System.Collections;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class TimestampAdjuster
    {
        private TimeSpan mTimespan;

        internal TimestampAdjuster(TimeSpan span)
        {
            mTimespan = span;
        }

        internal void Adjust(IList objects)
        {
            if (mTimespan == TimeSpan.Zero)
            {
                return;
            }

            foreach (RepObjectInfo obj in objects)
            {
                obj.UtcTimeStamp = obj.UtcTimeStamp.Add(mTimespan);
            }
        }
    }
}

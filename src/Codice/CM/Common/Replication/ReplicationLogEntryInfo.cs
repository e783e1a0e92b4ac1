/*
 * Serializable replication log entry that stores its timestamp as raw UTC ticks and exposes it as
 * both UTC and local time.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationLogEntryInfo
    {
        public long Id;

        public ReplicationSourceInfo Source;
        public bool bPackage;

        public SEID Owner;
        public long FIdOwner;

        public System.DateTime LocalTimeStamp
        {
            get
            {
                // Unsigned ticks can only fail this test at zero, meaning no timestamp was set, so
                // MinValue is returned instead of a converted time.
                if (mUtcTicks <= 0)
                    return System.DateTime.MinValue;

                return new System.DateTime((long)mUtcTicks).ToLocalTime();
            }
        }

        public DateTime UtcTimeStamp
        {
            get { return new DateTime((long)mUtcTicks); }
            set { mUtcTicks = (ulong)value.Ticks; }
        }

        ulong mUtcTicks;
    }
}

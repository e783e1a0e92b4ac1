/*
 * Serializable branch description whose timestamp is stored as raw UTC ticks and exposed both as
 * UTC and converted to local time.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class SyncBranchInfo : ObjectInfo
    {
        public Guid GUID;
        public string Name;
        public string Comment;

        public DateTime LocalTimeStamp
        {
            get
            {
                // Zero ticks means unset, so the local view returns DateTime.MinValue instead of
                // converting tick zero.
                if (mUtcTicks > 0)
                    return new DateTime((long)mUtcTicks).ToLocalTime();
                else
                    return DateTime.MinValue;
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

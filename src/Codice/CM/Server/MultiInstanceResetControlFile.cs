/*
 * Compares this process's last reload time with a shared file timestamp. IsResetNeeded becomes
 * true once the shared stamp is newer than the local time, which starts at construction.
 * NotifyReset updates both times.
 */
using System;

namespace Codice.CM.Server
{
    public class MultiInstanceResetControlFile
    {
        public MultiInstanceResetControlFile(string filePath)
        {
            mControlTimestamp = new FileTimestamp(filePath);
        }

        public bool IsResetNeeded()
        {
            return mResetTime < mControlTimestamp.Read();
        }

        public void NotifyReset()
        {
            mResetTime = DateTime.UtcNow;
            mControlTimestamp.Write(mResetTime);
        }

        public void UpdateLocalResetTime()
        {
            mResetTime = DateTime.UtcNow;
        }

        public DateTime GetLocalResetTime()
        {
            return mResetTime;
        }

        DateTime mResetTime = DateTime.UtcNow;
        readonly FileTimestamp mControlTimestamp;
    }
}

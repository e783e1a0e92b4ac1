/*
 * Holds a cancel flag that several threads can share. The lock makes a Cancel on one thread
 * visible to IsCancelled on another, and nothing resets the flag.
 */
namespace Codice.Utils
{
    public class CancelToken
    {
        public bool IsCancelled()
        {
            lock (mSyncLock)
            {
                return mIsCancelled;
            }
        }

        public void Cancel()
        {
            lock (mSyncLock)
            {
                mIsCancelled = true;
            }
        }

        bool mIsCancelled;
        object mSyncLock = new object();
    }
}

/*
 * Caps the total bytes in flight between reading and uploading. AddSize blocks while the new total
 * would exceed the maximum, RemoveSize frees bytes and wakes one waiter, and Disable turns both
 * into no-ops and wakes every waiter. Example: with max 8 MB and 6 MB held, AddSize(4 MB) waits
 * until at least 2 MB is removed.
 */
namespace Codice.GitRepo.Data.Upload
{
    internal class UploadingSizeLimit
    {
        internal UploadingSizeLimit(int maxSize)
        {
            mCurrentSize = 0;
            mMaxSize = maxSize;
        }

        internal void AddSize(int size)
        {
            lock (mLock)
            {
                if (mbIsDisabled)
                    return;

                while (mCurrentSize + size > mMaxSize)
                {
                    System.Threading.Monitor.Wait(mLock);
                }

                mCurrentSize += size;
            }
        }

        internal void RemoveSize(int size)
        {
            lock (mLock)
            {
                if (mbIsDisabled)
                    return;

                mCurrentSize -= size;
                System.Threading.Monitor.Pulse(mLock);
            }
        }
        
        internal void Disable()
        {
            lock (mLock)
            {
                mbIsDisabled = true;
                System.Threading.Monitor.PulseAll(mLock);
            }
        }

        int mCurrentSize;
        bool mbIsDisabled;
        int mMaxSize;
        object mLock = new object();
    }
}

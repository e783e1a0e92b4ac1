/*
 * Records the first exception reported by any of several threads and ignores later ones;
 * GetException returns it, or null if none was set.
 */
using System;

namespace Codice.GitRepo.Data.Upload
{
    internal class ThreadSafeException
    {
        internal void SetFirstException(Exception ex)
        {
            lock (mSyncLock)
            {
                if (mError != null)
                    return;

                mError = ex;
            }
        }

        internal Exception GetException()
        {
            lock (mSyncLock)
            {
                return mError;
            }
        }

        object mSyncLock = new object();
        Exception mError;
    }
}

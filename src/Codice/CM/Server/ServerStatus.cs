/*
 * Tracks server-wide status behind a lazily created instance: a pending license error, whether the
 * repository handler has finished initializing, whether it is busy, and a tube status object. The
 * flags and the license exception are read and written under one lock so threads see consistent
 * values. The TubeStatus object is created once with the instance and returned without locking.
 */
using System;

namespace Codice.CM.Server
{
    public class ServerStatus
    {
        public static ServerStatus Get()
        {
            if (mInstance == null)
                mInstance = new ServerStatus();

            return mInstance;
        }
        
        public static void Shutdown()
        {
            mInstance = null;
        }

        public void SetLicenseWrongStatus(Exception exception)
        {
            lock (mLockObject)
            {
                mLicenseCmException = exception;
            }
        }

        public void ResetLicenseStatus()
        {
            lock (mLockObject)
            {
                mLicenseCmException = null;
            }
        }

        /// <summary>
        /// Returns silently when no license error is set. Otherwise it copies the stored exception
        /// under the lock and throws it after the lock is released. Every caller gets the same
        /// exception object until ResetLicenseStatus clears it.
        /// </summary>
        public void CheckLicenseStatus()
        {
            Exception lLicenseCmException;
            lock (mLockObject)
            {
                if (mLicenseCmException == null)
                    return;

                lLicenseCmException = mLicenseCmException;
            }
            throw lLicenseCmException;
        }

        public void SetRepositoryHandlerAsInitialized()
        {
            lock (mLockObject)
            {
                mbIsRepositoryHandlerInitialized = true;
            }
        }

        public void SetRepositoryHandlerAsBusy(bool bBusy)
        {
            lock (mLockObject)
            {
                mbIsRepositoryHandlerBusy = bBusy;
            }
        }

        public bool IsServerBusy()
        {
            lock (mLockObject)
            {
                return mbIsRepositoryHandlerBusy;
            }
        }

        public bool IsServerInitialized()
        {
            lock (mLockObject) 
            { 
                return mbIsRepositoryHandlerInitialized; 
            } 
        }

        public TubeStatus GetTubeStatus()
        {
            return mTubeStatus;
        }

        object mLockObject = new object();
        Exception mLicenseCmException = null;
        bool mbIsRepositoryHandlerInitialized = false;
        bool mbIsRepositoryHandlerBusy = false;
        TubeStatus mTubeStatus = new TubeStatus();

        static ServerStatus mInstance = null;
    }
}

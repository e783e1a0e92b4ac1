/*
 * Wraps one IDbConnection with its database name and the repository it is bound to, which stays
 * RepId.Invalid until SetRepId runs. It also carries two volatile flags. One is an in-use mark.
 * The other is a gate: SetAsInUse blocks the calling thread while DenyUseConnection has closed it,
 * until AllowUseConnection reopens it and wakes every waiter through the shared lock object.
 */
using System.Data;
using System.Threading;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    /// <summary>
    /// Cache manager for databases connections.
    /// </summary>
    public class CmConnection
    {
        public CmConnection(
            string databaseName,
            IDbConnection conn)
        {
            mDatabaseName = databaseName;
            mConnection = conn;
        }

        public IDbConnection Conn
        {
            get
            {
                return mConnection;
            }
        }

        public string DatabaseName
        {
            get
            {
                return mDatabaseName;
            }
        }

        internal RepId RepId
        {
            get
            {
                return mRepId;
            }
        }

        internal void SetRepId(RepId repId)
        {
            mRepId = repId;
        }

        internal bool IsInUse
        {
            get { return mbIsInUse; }
        }

        /// <summary>
        /// The unlocked check keeps the ungated case free of locking; WaitForAllowedUse rechecks
        /// under the lock, so the mark is set only once the gate is open.
        /// </summary>
        internal void SetAsInUse()
        {
            if (mbIsUseNotAllowed)
                WaitForAllowedUse();

            mbIsInUse = true;
        }

        internal void SetAsAvailable()
        {
            mbIsInUse = false;
        }

        internal void DenyUseConnection()
        {
            mbIsUseNotAllowed = true;
        }

        internal void AllowUseConnection()
        {
            lock (mSyncLock)
            {
                mbIsUseNotAllowed = false;
                Monitor.PulseAll(mSyncLock);
            }
        }

        void WaitForAllowedUse()
        {
            if (!mbIsUseNotAllowed)
                return;

            lock (mSyncLock)
            {
                // The loop retests the flag after each wake-up because PulseAll wakes all waiters.
                // AllowUseConnection clears the flag under the same lock, so the pulse cannot fall
                // between this test and the Wait.
                while (mbIsUseNotAllowed)
                {
                    Monitor.Wait(mSyncLock);
                }
            }
        }

        readonly string mDatabaseName;
        readonly IDbConnection mConnection;
        volatile bool mbIsInUse;
        volatile bool mbIsUseNotAllowed;

        RepId mRepId = RepId.Invalid;
        object mSyncLock = new object();
    }
}

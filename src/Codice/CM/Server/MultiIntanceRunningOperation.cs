/*
 * Keeps a process-wide record of the non-implicit transaction ids in progress, each stamped with
 * the UTC time it was registered. Plain register and unregister manage a top-level entry. The
 * MainOrSub variants let a nested call with the same id take a second, sub-level entry, so the
 * first unregister removes only the nested one. Every access goes through one static monitor, and
 * the nested Cleaner drops entries older than a day.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public static class MultiIntanceRunningOperation
    {
        public static void RegisterOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                mKnownOperations[trId] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The first call for an id records it as main, and a second call while the main entry
        /// exists records it as sub. A third nested call only refreshes the single sub timestamp.
        /// </summary>
        public static void RegisterMainOrSubOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                if (mKnownOperations.ContainsKey(trId))
                {
                    mKnownSubOperations[trId] = DateTime.UtcNow;
                    return;
                }

                mKnownOperations[trId] = DateTime.UtcNow;
            }
        }

        public static void UnregisterOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                mKnownOperations.Remove(trId);
            }
        }

        /// <summary>
        /// Undoes registrations innermost first: the sub entry is removed if present, otherwise the
        /// main one. Example: register, register, unregister leaves only the main entry.
        /// </summary>
        public static void UnregisterMainOrSubOperation(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            lock (mSyncLock)
            {
                if (mKnownSubOperations.Remove(trId))
                    return;

                mKnownOperations.Remove(trId);
            }
        }

        public static bool IsKnownOperation(Guid trId)
        {
            lock (mSyncLock)
            {
                return mKnownOperations.ContainsKey(trId)
                    || mKnownSubOperations.ContainsKey(trId);
            }
        }

        static readonly object mSyncLock = new object();
        static readonly Dictionary<Guid, DateTime> mKnownOperations =
            new Dictionary<Guid, DateTime>();
        static readonly Dictionary<Guid, DateTime> mKnownSubOperations =
            new Dictionary<Guid, DateTime>();

        public class Cleaner : IScheduledActivity
        {
            void IScheduledActivity.Execute()
            {
                DateTime currentTime = DateTime.UtcNow;
                TimeSpan timeout = TimeSpan.FromDays(1);

                lock (mSyncLock)
                {
                    CleanOutOfDate(currentTime, timeout, mKnownOperations);
                    CleanOutOfDate(currentTime, timeout, mKnownSubOperations);
                }
            }

            /// <summary>
            /// Keys are gathered first and removed afterwards because a Dictionary cannot be
            /// modified while it is being enumerated. An entry exactly one day old is kept; only
            /// older ones are removed.
            /// </summary>
            static void CleanOutOfDate(
                DateTime currentTime, TimeSpan timeout,
                Dictionary<Guid, DateTime> operations)
            {
                List<Guid> outOfDateKeys = new List<Guid>();
                foreach (KeyValuePair<Guid, DateTime> keyValue in operations)
                {
                    TimeSpan span = currentTime - keyValue.Value;

                    if (span <= timeout)
                        continue;

                    outOfDateKeys.Add(keyValue.Key);
                }

                foreach (Guid key in outOfDateKeys)
                {
                    operations.Remove(key);
                }
            }
        }
    }
}

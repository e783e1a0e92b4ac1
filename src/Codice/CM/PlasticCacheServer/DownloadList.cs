/*
 * Tracks, per server and repository, which (object, segment) items some thread is already
 * downloading, so concurrent requests fetch each item once. A caller first calls
 * NotifyItemsToDownload, which claims the items nobody holds and returns the rest as items to wait
 * for. It downloads its claimed items and reports them with NotifyItemsDownloaded, which wakes all
 * waiters. WaitForPendingDownloads blocks until none of its items is still claimed. All state is
 * one dictionary guarded by mLock, which also serves as the monitor for waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    internal class DownloadList
    {
        internal List<DataObjIdPlusSegment> NotifyItemsToDownload(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> items,
            out List<DataObjIdPlusSegment> itemsToWaitFor)
        {
            itemsToWaitFor = new List<DataObjIdPlusSegment>();

            Key key = new Key(server, repId);

            lock (mLock)
            {
                List<DataObjIdPlusSegment> itemsInList;
                // The first request for a key claims every item, duplicates included, and leaves
                // nothing to wait for.
                if (!mDownloadList.TryGetValue(key, out itemsInList))
                {
                    itemsInList = new List<DataObjIdPlusSegment>(items);
                    mDownloadList.Add(key, itemsInList);
                    return items;
                }

                List<DataObjIdPlusSegment> itemsToDownload =
                    new List<DataObjIdPlusSegment>();

                // Example: with (7,0) already claimed, a request for (7,0) and (8,0) returns (8,0)
                // to download and puts (7,0) in itemsToWaitFor.
                foreach (DataObjIdPlusSegment item in items)
                {
                    if (itemsInList.Contains(item))
                    {
                        itemsToWaitFor.Add(item);
                        continue;
                    }

                    itemsToDownload.Add(item);
                }

                // Claimed items are added before the lock is released, so any later caller sees
                // them as pending.
                itemsInList.AddRange(itemsToDownload);

                return itemsToDownload; // Return all subtracted
            }
        }

        internal void NotifyItemsDownloaded(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> itemsDownloaded)
        {
            if (itemsDownloaded == null || itemsDownloaded.Count == 0)
                return;

            lock (mLock)
            {
                Key key = new Key(server, repId);

                // Keys are never removed, so once created a key stays, possibly with an empty
                // list.
                if (!mDownloadList.ContainsKey(key))
                    return;

                List<DataObjIdPlusSegment> itemsInList = mDownloadList[key];

                foreach (DataObjIdPlusSegment itemDownloaded in itemsDownloaded)
                {
                    // Remove drops one matching entry per reported item; reporting an item that is
                    // not in the list changes nothing.
                    itemsInList.Remove(itemDownloaded);
                }

                mDownloadList[key] = itemsInList;

                mLog.DebugFormat(
                    "Thread {0} notifying data arrived and pulsing sleepers",
                    ThreadInfo.GetCurrentThreadId()
                    );

                // PulseAll wakes every waiter on every key; each rechecks its own items and sleeps
                // again if some are still claimed.
                Monitor.PulseAll(mLock);
            }
        }

        internal void WaitForPendingDownloads(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> itemsToWaitFor)
        {
            if (itemsToWaitFor == null || itemsToWaitFor.Count == 0)
                return;

            long currentThreadId = ThreadInfo.GetCurrentThreadId();

            bool wasWaiting = false;

            lock (mLock)
            {
                Key key = new Key(server, repId);

                // With no key yet, nobody has claimed anything for this repository, so there is
                // nothing to wait for.
                if (!mDownloadList.ContainsKey(key))
                    return;

                bool dataDownloading = false;

                do
                {
                    dataDownloading = false;

                    List<DataObjIdPlusSegment> itemsInList = mDownloadList[key];

                    foreach (DataObjIdPlusSegment itemToWaitFor in itemsToWaitFor)
                    {
                        if (itemsInList.Contains(itemToWaitFor))
                        {
                            dataDownloading = true;
                            break;
                        }
                    }

                    if (dataDownloading)
                    {
                        mLog.DebugFormat(
                            "Thread {0} waiting for data to arrive and sleeping",
                            currentThreadId);

                        wasWaiting = true;
                        // Monitor.Wait releases mLock while sleeping and reacquires it before the
                        // loop rechecks the list. Waiters wake only through NotifyItemsDownloaded,
                        // so every claimed item must eventually be reported or they keep sleeping.
                        Monitor.Wait(mLock);
                    }
                }
                while (dataDownloading);
            }

            if (wasWaiting)
                mLog.DebugFormat(
                    "Thread {0} finished waiting for data, leaving",
                    currentThreadId);
        }

        struct Key
        {
            internal readonly string Server;
            internal readonly RepId RepId;

            internal Key(string server, RepId repId)
            {
                Server = server;
                RepId = repId;
            }
        }

        /// <summary>
        /// Keys compare by RepId and by server name, the latter with ordinal case-sensitive
        /// string.Equals. The hash multiplies RepId's hash by 33 and XORs in the server's hash.
        /// </summary>
        class KeyEqualityComparer : IEqualityComparer<Key>
        {
            bool IEqualityComparer<Key>.Equals(Key x, Key y)
            {
                if (!x.RepId.Equals(y.RepId))
                    return false;

                return x.Server.Equals(y.Server);
            }

            int IEqualityComparer<Key>.GetHashCode(Key obj)
            {
                int repIdHash = obj.RepId.GetHashCode();
                return ((repIdHash << 5) + repIdHash) ^ obj.Server.GetHashCode();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        object mLock = new object();
        Dictionary<Key, List<DataObjIdPlusSegment>> mDownloadList = new Dictionary<Key, List<DataObjIdPlusSegment>>(new KeyEqualityComparer());
    }
}

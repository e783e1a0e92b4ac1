/*
 * Tracks, for each repository, which changesets were used most recently, keeping at most a
 * configured number and evicting the one unused for the longest time. The factory keeps one cache
 * per repository in a CacheManager range. UpdateLastUsedCset re-reads the configuration on every
 * call, so a disabled feature or a zero limit stops tracking, and switching off clears the entries
 * once. Every access to the changeset map is done under mSyncLock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.TreeReader
{
    public class LastUsedCsetCacheFactory
    {
        public static LastUsedCsetCache GetLastUsedCsetCache(
            ConnectionConfig config,
            RepId repId)
        {
            // Get-or-add keyed by repository; the caller gets the instance that CacheManager.Add
            // returns.
            LastUsedCsetCache result =
                CacheManager.Get(RepositoryRange, repId) as LastUsedCsetCache;

            if (result != null)
                return result;

            return (LastUsedCsetCache)CacheManager.Add(
                RepositoryRange, repId, new LastUsedCsetCache(config, repId));
        }

        public static List<IBaseCache> GetAll()
        {
            return CacheManager.GetCaches(RepositoryRange);
        }

        static readonly int RepositoryRange = CacheManager.GetNextCacheId();
    }

    public class LastUsedCsetCache : IBaseCache
    {
        internal LastUsedCsetCache(
            ConnectionConfig config,
            RepId repId)
        {
            mRepId = repId;
            mWasEnabled = IsEnabled(config);
            // Math.Max keeps a negative configured limit from throwing when the initial capacity
            // is set.
            mChangesets = new Dictionary<long, UsageInfo>(Math.Max(0, GetMaxCachedTrees(config)));
        }

        public string GetName()
        {
            return string.Format("LastUsedCsetCache-RepId:{0}", mRepId);
        }

        public CacheCount GetCount()
        {
            lock (mSyncLock)
            {
                return new CacheCount(mChangesets.Count);
            }
        }

        public void Clear()
        {
            lock (mSyncLock)
            {
                mChangesets.Clear();
            }
        }

        public RepId RepositoryId { get { return mRepId; } }

        public IList<long> GetLastUsedChangesets()
        {
            List<long> result = new List<long>();

            lock (mSyncLock)
            {
                // Keys are copied under the lock, so callers can enumerate the result without
                // holding it; the order says nothing about recency.
                foreach (long csetId in mChangesets.Keys)
                    result.Add(csetId);
            }

            return result;
        }

        public void UpdateLastUsedCset(
            ConnectionConfig config,
            long csetId)
        {
            lock (mSyncLock)
            {
                // Availability is checked against the config passed on this call, so configuration
                // changes take effect without rebuilding the cache.
                if (!IsCacheAvailable(config))
                    return;

                UsageInfo usageInfo;
                if (!mChangesets.TryGetValue(csetId, out usageInfo))
                    usageInfo = AddChangeset(config, csetId);

                // Both new and existing changesets get their timestamp refreshed, making this the
                // most recent entry.
                usageInfo.UpdateUsage();
            }
        }

        bool IsCacheAvailable(ConnectionConfig config)
        {
            // Tracking needs both a non-empty storage setting and a limit above zero.
            if (IsEnabled(config) && GetMaxCachedTrees(config) > 0)
            {
                if (!mWasEnabled)
                    mWasEnabled = true;

                return true;
            }

            if (mWasEnabled)
            {
                // Runs only on the switch from enabled to disabled; Clear takes mSyncLock again,
                // which the C# lock allows because this thread already holds it.
                Clear();
                mWasEnabled = false;
            }

            return false;
        }

        int GetMaxCachedTrees(ConnectionConfig config)
        {
            return config.ConfigParams.GetMaxCachedTrees();
        }

        bool IsEnabled(ConnectionConfig config)
        {
            return !string.IsNullOrEmpty(config.ConfigParams.GetLastUsedCsets());
        }

        UsageInfo AddChangeset(ConnectionConfig config, long csetId)
        {
            CleanUp(config);

            UsageInfo result = new UsageInfo();
            mChangesets.Add(csetId, result);
            return result;
        }

        void CleanUp(ConnectionConfig config)
        {
            int maxCachedTrees = GetMaxCachedTrees(config);

            // Evicts until there is room for one more entry; e.g. with a limit of 3 and 3 entries
            // one is removed, and if the limit dropped to 1 all 3 are removed before the add.
            while (mChangesets.Count >= maxCachedTrees)
                RemoveLessUsedChangeset();
        }

        void RemoveLessUsedChangeset()
        {
            // The sentinel starts at DateTime.MaxValue, so any real entry is older and replaces
            // it; ties keep the first one found, and on an empty map removing key -1 does nothing.
            KeyValuePair<long, UsageInfo> lessUsed =
                new KeyValuePair<long, UsageInfo>(-1, UsageInfo.GetMostUsed());

            foreach (KeyValuePair<long, UsageInfo> pair in mChangesets)
            {
                if (lessUsed.Value.CompareTo(pair.Value) > 0)
                    lessUsed = pair;
            }

            mChangesets.Remove(lessUsed.Key);
        }

        class UsageInfo : IComparable<UsageInfo>
        {
            internal UsageInfo()
            {
                mLastUsage = DateTime.Now;
            }

            /// <summary>
            /// Earlier last use sorts lower, so the smallest entry is the least recently used.
            /// </summary>
            public int CompareTo(UsageInfo other)
            {
                return DateTime.Compare(mLastUsage, other.mLastUsage);
            }

            internal void UpdateUsage()
            {
                mLastUsage = DateTime.Now;
            }

            internal static UsageInfo GetMostUsed()
            {
                UsageInfo result = new UsageInfo();
                result.mLastUsage = DateTime.MaxValue;
                return result;
            }

            DateTime mLastUsage;
        }

        RepId mRepId;
        bool mWasEnabled;
        object mSyncLock = new object();
        Dictionary<long, UsageInfo> mChangesets = new Dictionary<long, UsageInfo>();
    }
}

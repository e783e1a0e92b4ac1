/*
 * Keeps triggers in two indexes that must stay in step: a map by id, and for each trigger type and
 * event type a TriggerList ordered by position. The single instance is registered in CacheManager
 * under an id taken once at type load, and Get creates and registers it on first use. The
 * mbInitialized flag records that the database load happened. AddInitializationTriggers sets it
 * and ForcedClear resets it, so TriggerReader loads again on its next lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    /// <summary>
    /// Process-wide cache of triggers, indexed by id and by type and event type. Reads take the
    /// reader lock and changes take the writer lock.
    /// </summary>
    public class TriggerCache : IBaseCache
    {
        /// <summary>
        /// Private, so instances come only from Get.
        /// </summary>
        private TriggerCache()
        {
            mCacheById = new Dictionary<long, TriggerInfo>();
            mCacheByType = new Dictionary<EnumTriggerType,
                Dictionary<EnumTriggerEventType, TriggerList>>();
        }

        public string GetName()
        {
            return "TriggerCache";
        }

        public void Clear()
        {
            DoClear();
        }

        /// <summary>
        /// Counts triggers by id, one per distinct id.
        /// </summary>
        public CacheCount GetCount()
        {
            return new CacheCount(mCacheById.Count);
        }

        /// <summary>
        /// Empties both indexes and resets the initialized flag, which makes the next TriggerReader
        /// lookup reload from the database. Does nothing when no cache is registered.
        /// </summary>
        public static void ForcedClear()
        {
            TriggerCache cache = GetCache();

            if (cache == null)
                return;

            cache.mCacheById.Clear();
            cache.mCacheByType.Clear();
            cache.mbInitialized = false;
        }

        internal static TriggerCache Get()
        {
            TriggerCache cache = GetCache();
            if (cache == null)
            {
                cache = new TriggerCache();
                // The object returned by CacheManager.Add is kept, not the one just built.
                cache = (TriggerCache)CacheManager.Add(TRIGGER_CACHE_NAME, cache);
            }

            return cache;
        }

        internal TriggerInfo FindTriggerById(long triggerId)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                TriggerInfo result;
                // An unknown id gives null.
                if (!mCacheById.TryGetValue(triggerId, out result))
                    return null;
                return result;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal TriggerInfo[] FindTriggersByType(
            EnumTriggerType type, EnumTriggerEventType subtype)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Passing false keeps lookups from creating empty lists.
                TriggerList list = GetInternalList(type, subtype, false);

                // An unknown type or event gives an empty array, never null.
                if (list == null)
                    return new TriggerInfo[] { };

                // Returns a copy, so callers can iterate after the reader lock is released.
                return list.ToArray();
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// This method takes the reader lock, like the other lookups.
        /// </summary>
        internal TriggerInfo FindTriggerByTypeAndPosition(
            EnumTriggerType type, EnumTriggerEventType subtype, int position)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                TriggerList list = GetInternalList(type, subtype, false);

                if (list == null)
                    return null;

                // Gives the first trigger whose position equals the given one, or null.
                return list.GetTriggerBasedInPosition(position);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal TriggerInfo[] GetAllCachedTriggers()
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Snapshot of all triggers in dictionary order, not by position.
                List<TriggerInfo> result = new List<TriggerInfo>(mCacheById.Values);
                return result.ToArray();
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Holds the writer lock across the whole batch, so no reader sees a partial load. The flag
        /// is set only after every trigger is added.
        /// </summary>
        internal void AddInitializationTriggers(TriggerInfo[] triggers)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                foreach (TriggerInfo trigger in triggers)
                {
                    DoAddTrigger(trigger);
                }

                mbInitialized = true;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Gives one past the highest position in the list, or INITIAL_POSITION (1) when the type
        /// and event have no list. For example, positions 1, 2, 5 give 6.
        /// </summary>
        internal int GetNextPosition(
            EnumTriggerType type, EnumTriggerEventType subtype)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                TriggerList list = GetInternalList(type, subtype, false);

                if (list != null)
                    return list.GetNextPosition();

                return TriggerList.INITIAL_POSITION;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Removes the trigger from both indexes, matching the list entry by id. A missing list or
        /// id is ignored.
        /// </summary>
        internal void RemoveTrigger(TriggerInfo trigger)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mCacheById.Remove(trigger.Id);

                TriggerList list = GetInternalList(trigger.Type, trigger.EventType, false);

                if (list == null)
                    return;

                list.Remove(trigger);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        internal bool IsInitialized()
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return mbInitialized;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        private void DoClear()
        {
        }

        /// <summary>
        /// Callers hold the writer lock. Creates the list on first use and inserts by position. A
        /// repeated id replaces the by-id entry, while the list gains another entry.
        /// </summary>
        private void DoAddTrigger(TriggerInfo info)
        {
            TriggerList list = GetInternalList(info.Type, info.EventType, true);
            list.Add(info);

            mCacheById[info.Id] = info;
        }

        internal void AddTrigger(TriggerInfo info)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                DoAddTrigger(info);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// With bCreate false, returns null when either level is missing. With bCreate true,
        /// creates whichever levels are missing. The null checks rely on TryGetValue setting its
        /// out value to null on a miss.
        /// </summary>
        private TriggerList GetInternalList(
            EnumTriggerType type, EnumTriggerEventType subtype, bool bCreate)
        {
            Dictionary<EnumTriggerEventType, TriggerList> subTypeDictionary;

            if (!mCacheByType.TryGetValue(type, out subTypeDictionary) && !bCreate)
                return null;

            if (subTypeDictionary == null)
            {
                subTypeDictionary = new Dictionary<EnumTriggerEventType, TriggerList>();
                mCacheByType[type] = subTypeDictionary;
            }

            TriggerList resultList;
            if (!subTypeDictionary.TryGetValue(subtype, out resultList) && !bCreate)
                return null;

            if (resultList != null)
            {
                return resultList;
            }

            TriggerList newTriggerList = new TriggerList();
            subTypeDictionary[subtype] = newTriggerList;

            return newTriggerList;
        }

        private static TriggerCache GetCache()
        {
            return CacheManager.Get(TRIGGER_CACHE_NAME) as TriggerCache;
        }

        /// <summary>
        /// Cache id taken once per process when the type is loaded.
        /// </summary>
        static readonly int TRIGGER_CACHE_NAME = CacheManager.GetNextCacheId();

        Dictionary<long, TriggerInfo> mCacheById;
        /// <summary>
        /// Outer key is the trigger type, inner key is the event type.
        /// </summary>
        Dictionary<EnumTriggerType, Dictionary<EnumTriggerEventType, TriggerList>> mCacheByType;

        bool mbInitialized;

        /// <summary>
        /// Guards both indexes and the initialized flag.
        /// </summary>
        ReaderWriterLock mLock = new ReaderWriterLock();
    }
}

/*
 * Serves trigger lookups from TriggerCache and fills the cache from the triggeraction table on the
 * first lookup that finds it unloaded. When caches are disabled in the server configuration, each
 * lookup returns an empty array, null or position 0 without touching the database or the cache.
 * Loading reads every row into TriggerInfo objects and closes the reader. It then computes each
 * trigger's owner through ObjectOwnerCalculator on the same repositories connection, which is
 * released at the end.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    internal class TriggerReader
    {
        #region SQL

        #region SELECT_ALL_TRIGGERS

        /// <summary>
        /// Reads every trigger with no filter. Selection by type, event and position happens in the
        /// cache.
        /// </summary>
        const string SELECT_ALL_TRIGGERS =
            "SELECT " +
                " ta.iobjid as iobjid, " +
                "ta.iposition as iposition, " +
                "ta.sname as sname, " +
                "ta.itype as itype, " +
                "ta.isubtype as isubtype, " +
                " ta.spath as spath, " +
                "ta.sfilter as sfilter, " +
                "ta.fidowner as fidowner, " +
                "ta.fidacl as fidacl " +
            " FROM " +
                "triggeraction ta";

        #endregion

        #endregion

        internal TriggerReader(DataConnection dataConn, SeidCache repositoriesSeidCache)
        {
            mDataConn = dataConn;
            mRepositoriesSeidCache = repositoriesSeidCache;
        }

        /// <summary>
        /// Every public lookup follows the same order: configuration check, possible load, then a
        /// cache query.
        /// </summary>
        internal TriggerInfo[] GetAllTriggers()
        {
            if (ServerConf.Get().AreCachesDisabled())
                return new TriggerInfo[] {};

            InitializeCacheFromDbIfNeeded(mRepositoriesSeidCache);

            return TriggerCache.Get().GetAllCachedTriggers();
        }

        internal TriggerInfo[] GetTrigger(
            EnumTriggerType type, EnumTriggerEventType subtype)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return new TriggerInfo[] {};

            InitializeCacheFromDbIfNeeded(mRepositoriesSeidCache);

            return TriggerCache.Get().FindTriggersByType(type, subtype);
        }

        internal TriggerInfo GetTrigger(
            EnumTriggerType type, EnumTriggerEventType subtype, int position)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return null;

            InitializeCacheFromDbIfNeeded(mRepositoriesSeidCache);

            return TriggerCache.Get().FindTriggerByTypeAndPosition(
                type, subtype, position);
        }

        internal TriggerInfo GetTrigger(long triggerId)
        {
            if (ServerConf.Get().AreCachesDisabled())
                return null;

            InitializeCacheFromDbIfNeeded(mRepositoriesSeidCache);

            return TriggerCache.Get().FindTriggerById(triggerId);
        }

        internal int GetNextTriggerPosition(
            EnumTriggerType type, EnumTriggerEventType subtype)
        {
            // Returns 0 here, not TriggerList.INITIAL_POSITION.
            if (ServerConf.Get().AreCachesDisabled())
                return 0;

            InitializeCacheFromDbIfNeeded(mRepositoriesSeidCache);

            return TriggerCache.Get().GetNextPosition(type, subtype);
        }

        List<TriggerInfo> GetTriggersFromDb(string query, SeidCache repositoriesSeidCache)
        {
            List<TriggerInfo> result = new List<TriggerInfo>();

            CmDataReader dr = null;
            CmConnection connection = mDataConn.GetRepositoriesConnection();

            try
            {
                // The inner finally releases the reader even if a row fails to convert. This
                // happens before the owner pass, which reuses the connection.
                try
                {
                    dr = mDataConn.ExecuteReader(connection, query);

                    while (dr.Read())
                    {
                        TriggerInfo info = (TriggerInfo)ObjectManager.GetTriggerInfo(dr);

                        result.Add(info);
                    }
                }
                finally
                {
                    mDataConn.ReleaseReader(dr);
                }

                foreach (TriggerInfo info in result)
                {
                    // Fills in each trigger's owner using the repositories SEID cache passed in.
                    ObjectOwnerCalculator.CalculateRepositoresObjectOwner(
                        mDataConn,
                        connection,
                        info,
                        repositoriesSeidCache);
                }

                return result;
            }
            finally
            {
                // The connection is released on both success and failure.
                mDataConn.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Two threads can both see the cache as uninitialized. The check is repeated and the
        /// load done under one lock, so only one of them loads the triggers.
        /// </summary>
        void InitializeCacheFromDbIfNeeded(SeidCache repositoriesSeidCache)
        {
            // Fast path, read under the cache's reader lock.
            if (TriggerCache.Get().IsInitialized())
                return;

            lock (mInitializationLock)
            {
                if (TriggerCache.Get().IsInitialized())
                    return;

                // The database read runs while mInitializationLock is held, so other threads that
                // found the cache unloaded wait here.
                TriggerInfo[] triggerInfos = GetTriggersFromDb(
                    SELECT_ALL_TRIGGERS, repositoriesSeidCache).ToArray();

                TriggerCache.Get().AddInitializationTriggers(triggerInfos);
            }
        }

        /// <summary>
        /// Static, so a single lock is shared by every TriggerReader instance, matching the single
        /// process-wide cache.
        /// </summary>
        static readonly object mInitializationLock = new object();

        DataConnection mDataConn;
        SeidCache mRepositoriesSeidCache;
    }
}

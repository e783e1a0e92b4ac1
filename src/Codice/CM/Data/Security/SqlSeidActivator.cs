/*
 * Keeps in memory the lists of active and inactive users found in the repositories database and in
 * every repository database, and writes activation changes back to all of them. Both lists load
 * lazily on first use; Clear or Refresh drops them, and the next access loads them again. A
 * ReaderWriterLock guards the lists and the loaded flag. Queries take the reader lock and upgrade
 * only when a load is needed, while changes take the writer lock and load first if required.
 * Groups and the everybody and owner SEIDs are filtered out before any lock is taken, so they are
 * never counted or stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Codice.CM.Common;
using Codice.CM.Server;
using static Codice.CM.Server.UserCreationControl;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    internal class SqlSeidActivator : ISqlSeidActivator, ISeidActivator, IBaseCache
    {
        /// <summary>
        /// Both lists start empty and unloaded, so nothing reads the database until the first call
        /// that needs them.
        /// </summary>
        internal SqlSeidActivator(
            DataConnection dataConn, IRepositoryQuery repositoryQuery)
        {
            mDataConn = dataConn;
            mRepositoryQuery = repositoryQuery;
        }

        #region ISeidActivator Members

        /// <summary>
        /// Reloads both lists unconditionally under the writer lock, replacing whatever was cached.
        /// </summary>
        void ISeidActivator.InitializeFromAllRepositories()
        {
            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                InitializeCache();
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Checks the limit against the loaded lists before changing anything. It then moves the
        /// user to the active list and sets sactive to 'T' in every database. If the check throws,
        /// neither the cache nor any database is changed.
        /// </summary>
        void ISeidActivator.ActivateUser(SEID user)
        {
            if (!IsUser(user))
                return;

            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!mbIsCachedInitialized)
                    InitializeCache();

                UserCreationControl.CheckCanActivateSeid(
                    this, ServerSettings.Get().GetMaxUserNumber(), user);

                ActivateUserOnCache(user);

                // Readers stay blocked until every database has been updated, because the writer
                // lock is still held here.
                UpdateSeidOnDb.UpdateOnAllDatabases(
                    mDataConn, mRepositoryQuery, user, true);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Mirror of ActivateUser: runs the deactivation check, moves the user to the inactive list
        /// and sets sactive to 'F' in every database.
        /// </summary>
        void ISeidActivator.DeactivateUser(SEID user)
        {
            if (!IsUser(user))
                return;

            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!mbIsCachedInitialized)
                    InitializeCache();

                UserCreationControl.CheckCanDeactivateSeid(this, user);

                DeactivateUserOnCache(user);

                UpdateSeidOnDb.UpdateOnAllDatabases(
                    mDataConn, mRepositoryQuery, user, false);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Non-users report false without being looked up; Contains on a List scans the cached
        /// users linearly.
        /// </summary>
        bool ISeidActivator.IsActiveUser(SEID user)
        {
            if (!IsUser(user))
                return false;

            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                InitializeCacheIfNeeded();
                return mActiveUsers.Contains(user);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        bool ISeidActivator.IsInactiveUser(SEID user)
        {
            if (!IsUser(user))
                return false;

            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                InitializeCacheIfNeeded();
                return mInactiveUsers.Contains(user);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Triggers the lazy load, so the first count may read every database.
        /// </summary>
        int ISeidActivator.GetNumActiveUsers()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                InitializeCacheIfNeeded();
                return mActiveUsers.Count;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        int ISeidActivator.GetNumInactiveUsers()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                InitializeCacheIfNeeded();
                return mInactiveUsers.Count;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// ToArray returns a new array, so callers can iterate it after the reader lock is
        /// released.
        /// </summary>
        SEID[] ISeidActivator.GetAllActiveUsers()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                InitializeCacheIfNeeded();
                return mActiveUsers.ToArray();
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        SEID[] ISeidActivator.GetAllInactiveUsers()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                InitializeCacheIfNeeded();
                return mInactiveUsers.ToArray();
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region IBaseCache methods

        string IBaseCache.GetName()
        {
            return "LicensedUsersCache";
        }

        /// <summary>
        /// Does not trigger a load, so an unloaded cache reports zero.
        /// </summary>
        CacheCount IBaseCache.GetCount()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return new CacheCount(
                    mInactiveUsers.Count + mActiveUsers.Count);
            }
            finally
            {
                mRWLock.ReleaseLock();
            }
        }

        /// <summary>
        /// Resetting the flag makes the next reader or writer reload from the databases instead of
        /// trusting the emptied lists.
        /// </summary>
        void IBaseCache.Clear()
        {
            mLog.Info("Clearing SeidActivator cache.");

            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mbIsCachedInitialized = false;

                mInactiveUsers.Clear();
                mActiveUsers.Clear();
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        #endregion

        #region ISqlSeidActivator Members

        /// <summary>
        /// Called after SeidStore inserts a row. If the lists are not loaded it does nothing, since
        /// the next load reads that row from the database. A SEID already in the list is not added
        /// again.
        /// </summary>
        void ISqlSeidActivator.AddNewActiveUser(SEID seid)
        {
            if (!IsUser(seid))
                return;

            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!mbIsCachedInitialized)
                    return;

                if (mActiveUsers.Contains(seid))
                    return;

                mActiveUsers.Add(seid);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Same as AddNewActiveUser, for the inactive list.
        /// </summary>
        void ISqlSeidActivator.AddNewInactiveUser(SEID seid)
        {
            if (!IsUser(seid))
                return;

            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!mbIsCachedInitialized)
                    return;

                if (mInactiveUsers.Contains(seid))
                    return;

                mInactiveUsers.Add(seid);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Merges a reconnected repository into the loaded lists. Active rows are processed before
        /// inactive ones, so the second pass sees users added by the first.
        /// </summary>
        void ISqlSeidActivator.AddUsersFromReconnectedRepo(RepId repId)
        {
            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!mbIsCachedInitialized)
                    InitializeCache();

                ReconnectRepository.AdjustRepositoryPendingToAddActiveUsers(
                    mDataConn, repId, this, mActiveUsers, mInactiveUsers);

                ReconnectRepository.AdjustRepositoryPendingToAddInactiveUsers(
                    mDataConn, repId, mActiveUsers, mInactiveUsers);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Refresh is only a Clear; the reload happens on the next access.
        /// </summary>
        void ISqlSeidActivator.Refresh()
        {
            ((IBaseCache)this).Clear();
        }

        #endregion

        /// <summary>
        /// Removing from the inactive list first keeps an activated user from staying in both
        /// lists.
        /// </summary>
        void ActivateUserOnCache(SEID seid)
        {
            mInactiveUsers.Remove(seid);

            if (mActiveUsers.Contains(seid))
                return;

            mActiveUsers.Add(seid);
        }

        void DeactivateUserOnCache(SEID seid)
        {
            mActiveUsers.Remove(seid);

            if (mInactiveUsers.Contains(seid))
                return;

            mInactiveUsers.Add(seid);
        }

        /// <summary>
        /// Callers must already hold the reader lock, as the assert checks. UpgradeToWriterLock can
        /// let another writer run before it returns, so the flag is tested again before loading.
        /// The lock then goes back to reader mode.
        /// </summary>
        void InitializeCacheIfNeeded()
        {
            if (mbIsCachedInitialized)
                return;

            CmAssert.AssertTrue(mRWLock.IsReaderLockHeld);

            LockCookie lockCookie = mRWLock.UpgradeToWriterLock(Timeout.Infinite);
            try
            {
                if (mbIsCachedInitialized)
                    return;

                InitializeCache();
            }
            finally
            {
                mRWLock.DowngradeFromWriterLock(ref lockCookie);
            }
        }

        /// <summary>
        /// Callers must hold the writer lock. The out parameters replace both list fields with new
        /// lists instead of filling the old ones.
        /// </summary>
        void InitializeCache()
        {
            CmAssert.AssertTrue(mRWLock.IsWriterLockHeld);

            LoadSeidFromDatabase.LoadAllUsers(
                mDataConn, mRepositoryQuery, out mActiveUsers, out mInactiveUsers);

            mbIsCachedInitialized = true;
        }

        /// <summary>
        /// The everybody and owner SEIDs and any group SEID are not users, so they are never
        /// stored, counted or updated here.
        /// </summary>
        static bool IsUser(SEID seid)
        {
            if (seid.Equals(SEIDConsts.EVERYBODY_SEID) ||
                seid.Equals(SEIDConsts.OWNER_SEID))
                return false;

            return !seid.IsGroup;
        }

        /// <summary>
        /// The active query takes user rows (sgroup = 'F') with sactive = 'T'. The inactive query
        /// takes user rows whose sactive is any other non-null value, since != never matches NULL
        /// in SQL.
        /// </summary>
        static class LoadSeidFromDatabase
        {
            const string ACTIVE_USERS_QUERY = 
                "SELECT " +
                    "sgroup, " +
                    "scode " +
                "FROM seid " +
                "WHERE " +
                    "sactive = 'T' AND " +
                    "sgroup = 'F'";

            const string INACTIVE_USERS_QUERY = 
                "SELECT " +
                    "sgroup, " +
                    "scode " +
                "FROM seid " +
                "WHERE " +
                    "sactive != 'T' AND " +
                    "sgroup = 'F'";

            internal static List<SEID> GetRepositoryActiveUsers(
                DataConnection dataConn, RepId repId)
            {
                return GetRepositoryUsers(dataConn, repId, ACTIVE_USERS_QUERY, true);
            }

            internal static List<SEID> GetRepositoryInactiveUsers(
                DataConnection dataConn, RepId repId)
            {
                return GetRepositoryUsers(dataConn, repId, INACTIVE_USERS_QUERY, true);
            }

            /// <summary>
            /// Starts from the repositories database, then adds each repository's users. A
            /// repository whose connection fails is logged and skipped instead of aborting the
            /// load. Each list is deduplicated on its own, so a user active in one database and
            /// inactive in another appears in both lists.
            /// </summary>
            internal static void LoadAllUsers(
                DataConnection dataConn,
                IRepositoryQuery repositoryQuery,
                out List<SEID> activeUsers,
                out List<SEID> inactiveUsers)
            {
                int iStart = Environment.TickCount;

                CmConnection conn = dataConn.GetRepositoriesConnection();

                activeUsers = new List<SEID>();
                inactiveUsers = new List<SEID>();

                try
                {
                    SeidReader.GetUserLists(
                        dataConn, conn, activeUsers, inactiveUsers);
                }
                finally
                {
                    dataConn.ReleaseConnection(conn);
                }

                List<RepId> repIdList = repositoryQuery.GetRepIdList();
                foreach (RepId rep in repIdList)
                {
                    conn = GetRepositoryConection(dataConn, rep, false);

                    if (conn == null)
                        continue;

                    try
                    {
                        List<SEID> repActiveUsers = new List<SEID>();
                        List<SEID> repInactiveUsers = new List<SEID>();
                        
                        SeidReader.GetUserLists(
                            dataConn, conn, repActiveUsers, repInactiveUsers);

                        AddToList(activeUsers, repActiveUsers);
                        AddToList(inactiveUsers, repInactiveUsers);
                    }
                    finally
                    {
                        dataConn.ReleaseConnection(conn);
                    }
                }

                mLog.InfoFormat(
                    "Loaded {0} active Seids, {1} inactive Seids from all repos. {2} ms",
                    activeUsers.Count,
                    inactiveUsers.Count,
                    Environment.TickCount - iStart);
            }

            /// <summary>
            /// Appends only items not already present; because Contains scans the list, the cost
            /// grows quadratically with list size.
            /// </summary>
            static void AddToList(
                List<SEID> result,
                List<SEID> toAdd)
            {
                foreach (SEID u in toAdd)
                {
                    if (result.Contains(u))
                        continue;

                    result.Add(u);
                }
            }

            /// <summary>
            /// Both callers pass bFailOnError as true, so a connection failure is rethrown; the
            /// null return applies only when it is false.
            /// </summary>
            static List<SEID> GetRepositoryUsers(
                DataConnection dataConn,
                RepId repId,
                string query,
                bool bFailOnError)
            {
                CmConnection conn =
                    GetRepositoryConection(dataConn, repId, bFailOnError);

                if (conn == null)
                    return null;

                try
                {
                    return SeidReader.GetSeidListFromQuery(dataConn, conn, query);
                }
                finally
                {
                    dataConn.ReleaseConnection(conn);
                }
            }

            /// <summary>
            /// Logs any connection error, then rethrows it or returns null depending on
            /// bFailOnError.
            /// </summary>
            static CmConnection GetRepositoryConection(
                DataConnection dataConn, RepId repId, bool bFailOnError)
            {
                try
                {
                    return dataConn.GetRepositoryConnection(repId);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error trying to retrieve connection to Repository {0}\n{1}",
                        repId, ex.Message);
                    if (bFailOnError)
                        throw;
                }

                return null;
            }
        }

        /// <summary>
        /// Writes an activation change to the repositories database first, then to every repository
        /// listed by the query, each on its own connection.
        /// </summary>
        static class UpdateSeidOnDb
        {
            internal static void UpdateOnAllDatabases(
                DataConnection dataConn,
                IRepositoryQuery repositoryQuery,
                SEID seid,
                bool bActivate)
            {
                int iStart = Environment.TickCount;

                ActivateSeidOnRepositoriesDb(dataConn, seid, bActivate);

                ActivateSeidOnAllRepositories(
                    dataConn, repositoryQuery, seid, bActivate);

                mLog.InfoFormat(
                    "Seid {0} marked as active = {1} on all databases. Time = {2} ms",
                    seid.Data, bActivate, Environment.TickCount - iStart);
            }

            /// <summary>
            /// Also used by ReconnectRepository to align a single repository's row.
            /// </summary>
            internal static void ActivateSeidOnRepositoryDb(
                DataConnection dataConn,
                RepId repId,
                SEID seid,
                bool bActivate)
            {
                CmConnection conn = dataConn.GetRepositoryConnection(repId);
                try
                {
                    UpdateActiveFieldOnSeid(dataConn, conn, seid, bActivate);
                }
                finally
                {
                    dataConn.ReleaseConnection(conn);
                }
            }

            static void ActivateSeidOnRepositoriesDb(
                DataConnection dataConn,
                SEID seid,
                bool bActivate)
            {
                CmConnection conn = dataConn.GetRepositoriesConnection();
                try
                {
                    UpdateActiveFieldOnSeid(dataConn, conn, seid, bActivate);
                }
                finally
                {
                    dataConn.ReleaseConnection(conn);
                }
            }

            static void ActivateSeidOnAllRepositories(
                DataConnection dataConn,
                IRepositoryQuery repositoryQuery,
                SEID seid,
                bool bActivate)
            {
                // Unlike LoadAllUsers, a repository whose connection fails stops the loop with its
                // exception, leaving later repositories unchanged.
                List<RepId> repIdList = repositoryQuery.GetRepIdList();
                foreach (RepId repId in repIdList)
                {
                    ActivateSeidOnRepositoryDb(dataConn, repId, seid, bActivate);
                }
            }

            /// <summary>
            /// Matches on both code and group flag. For example, activating user dev gives UPDATE
            /// seid SET sactive = 'T' WHERE scode = 'dev' AND sgroup = 'F'.
            /// </summary>
            static void UpdateActiveFieldOnSeid(
                DataConnection dataConn, CmConnection conn, SEID seid, bool bActivate)
            {
                char cActive = bActivate ?
                    'T' :
                    'F';

                string strQuery = string.Format(
                    "UPDATE seid SET sactive = '{0}' WHERE scode = '{1}' " +
                    "AND sgroup = '{2}'",
                    cActive, EscapeQuotes(seid.Data),
                    seid.IsGroup ?
                    'T' :
                    'F');

                dataConn.ExecuteNonQuery(conn, strQuery);
            }

            /// <summary>
            /// Same quote doubling as in SeidStore, with null returned unchanged.
            /// </summary>
            static string EscapeQuotes(string value)
            {
                if (value == null)
                    return value;

                return value.Replace("'", "''");
            }
        }

        /// <summary>
        /// Reconciles a reconnected repository's rows with the loaded lists; the repository's rows
        /// are changed to agree with the lists, not the other way round.
        /// </summary>
        static class ReconnectRepository
        {
            /// <summary>
            /// Handles each user that is active in the repository. One already in the active list
            /// is kept. One already in the inactive list gets its row here marked inactive.
            /// Otherwise CanCreateSeid decides: an Active result adds the user to the active list,
            /// and any other result marks the row inactive and adds the user to the inactive list.
            /// </summary>
            internal static void AdjustRepositoryPendingToAddActiveUsers(
                DataConnection dataConn,
                RepId repId,
                ISeidActivator seidActivator,
                List<SEID> activeUsers,
                List<SEID> inactiveUsers)
            {
                List<SEID> repActiveUsers =
                    LoadSeidFromDatabase.GetRepositoryActiveUsers(dataConn, repId);

                foreach (SEID seid in repActiveUsers)
                {
                    if (activeUsers.Contains(seid))
                        continue;

                    SeidStatus realStatus;

                    if (inactiveUsers.Contains(seid))
                    {
                        UpdateSeidOnDb.ActivateSeidOnRepositoryDb(
                            dataConn, repId, seid, false);
                        continue;
                    }

                    // This instance is passed as the activator while its writer lock is held, so
                    // any calls back into its reader methods rely on ReaderWriterLock letting the
                    // writer thread re-enter.
                    UserCreationControl.CanCreateSeid(
                        seidActivator,
                        ServerSettings.Get().GetMaxUserNumber(),
                        seid,
                        SeidStatus.Active,
                        Active.DontForce,
                        out realStatus);

                    if (realStatus == SeidStatus.Active)
                    {
                        activeUsers.Add(seid);
                        continue;
                    }

                    UpdateSeidOnDb.ActivateSeidOnRepositoryDb(
                        dataConn, repId, seid, false);
                    inactiveUsers.Add(seid);
                }
            }

            /// <summary>
            /// Handles each user that is inactive in the repository. One already in the inactive
            /// list is skipped. One in the active list gets its row here set active. Otherwise the
            /// user joins the inactive list with no database change.
            /// </summary>
            internal static void AdjustRepositoryPendingToAddInactiveUsers(
                DataConnection dataConn,
                RepId repId,
                List<SEID> activeUsers,
                List<SEID> inactiveUsers)
            {
                List<SEID> repInactiveUsers = 
                    LoadSeidFromDatabase.GetRepositoryInactiveUsers(dataConn, repId);

                foreach (SEID seid in repInactiveUsers)
                {
                    if (inactiveUsers.Contains(seid))
                        continue;

                    if (activeUsers.Contains(seid))
                    {
                        UpdateSeidOnDb.ActivateSeidOnRepositoryDb(
                            dataConn, repId, seid, true);
                    }
                    else
                    {
                        inactiveUsers.Add(seid);
                    }
                }
            }
        }

        /// <summary>
        /// Identifier taken once from CacheManager when the type is initialized.
        /// </summary>
        internal static readonly int CACHE_ID = CacheManager.GetNextCacheId();

        /// <summary>
        /// Guarded by mRWLock together with both lists; false means the lists must not be trusted.
        /// </summary>
        bool mbIsCachedInitialized = false;

        DataConnection mDataConn;
        IRepositoryQuery mRepositoryQuery;

        /// <summary>
        /// Replaced wholesale by InitializeCache and edited in place by the other writers, always
        /// under the writer lock.
        /// </summary>
        List<SEID> mInactiveUsers = new List<SEID>();
        List<SEID> mActiveUsers = new List<SEID>();

        ReaderWriterLock mRWLock = new ReaderWriterLock();

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}

/*
 * Creates SEID rows on demand, either in one repository database or in the shared repositories
 * database, and renames a SEID's code across all of them. Each create path first looks the SEID up
 * without locking. It then re-checks under a per-repository or global lock from
 * SeidCreatorLockerProvider and asks UserCreationControl.CanCreateSeid for the status actually
 * allowed. Next it inserts the row with a new sequencer id, stores it in the matching SeidCache
 * and informs the ISqlSeidActivator. The three setters must run before use, because creation reads
 * mSeidQuery and UpdateSeidData reads the database control and upgrade manager.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using static Codice.CM.Server.UserCreationControl;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    public class SeidStore : ISeidStore
    {
        /// <summary>
        /// Takes the collaborators needed at construction; the SeidQuery, database control and
        /// upgrade manager arrive later through the internal setters.
        /// </summary>
        internal SeidStore(
            DataConnection dataConn,
            IRepositoryQuery repositoryQuery,
            ISqlSeidActivator seidActivator,
            RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConn;
            mRepositoryQuery = repositoryQuery;
            mSeidActivator = seidActivator;
            mRepositorySeidCache = repositorySeidCache;
        }

        internal void SetDatabaseControl(IDatabaseControl databaseControl)
        {
            mDatabaseControl = databaseControl;
        }

        internal void SetUpgradeManager(IUpgradeManager upgradeManager)
        {
            mUpgradeManager = upgradeManager;
        }

        internal void SetSeidQuery(SeidQuery seidQuery)
        {
            mSeidQuery = seidQuery;
        }

        /// <summary>
        /// Returns the row id of the SEID in the given repository, creating it as active when it is
        /// absent. The unlocked lookup is only a fast path. Repository.CreateSeid repeats it under
        /// the repository lock, so two callers racing to add the same owner both get one id.
        /// </summary>
        internal long GetOrCreateSeid(
            RepId repId, SEID seid, Active active)
        {
            long seidId = mSeidQuery.GetRepositorySeidId(repId, seid);

            if (seidId != INVALID_ID)
                return seidId;

            SeidStatus status = SeidStatus.Active;
            // When a repository is created this function will be called,
            // adding the owner as a repository user.
            // This will lead to concurrency problems and we will have
            // a lock on the following method.
            return Repository.CreateSeid(
                mSeidQuery,
                mDataConn,
                mSeidActivator,
                mRepositorySeidCache.GetCache(repId),
                repId,
                seid, status, active);
        }

        /// <summary>
        /// Same get-or-create flow as GetOrCreateSeid, but against the repositories database and
        /// using the cache the caller passes in instead of a per-repository one.
        /// </summary>
        internal long GetOrCreateRepositoriesSeid(
            SEID seid, SeidCache repositoriesSeidCache, Active active)
        {
            long seidId = mSeidQuery.GetRepositoriesSeidId(
                seid, repositoriesSeidCache);

            if (seidId != INVALID_ID)
                return seidId;

            SeidStatus status = SeidStatus.Active;
            // When a repository is created this function will be called,
            // adding the owner as a repository user.
            // This will lead to concurrency problems and we will have
            // a lock on the following method.
            return CreateRepositoriesSeid(
                seid, status, active, repositoriesSeidCache);
        }

        #region ISeidStore methods

        /// <summary>
        /// Differs from the import variant below only in passing Active.Force to CanCreateSeid
        /// instead of Active.DontForce.
        /// </summary>
        void ISeidStore.CreateActiveSeidForTesting(
            RepId repId, SEID seid)
        {
            Repository.CreateSeid(
                mSeidQuery, mDataConn, mSeidActivator,
                mRepositorySeidCache.GetCache(repId),
                repId, seid, SeidStatus.Active, Active.Force);
        }

        void ISeidStore.CreateActiveSeidForImport(
            RepId repId, SEID seid)
        {
            Repository.CreateSeid(
                mSeidQuery, mDataConn, mSeidActivator,
                mRepositorySeidCache.GetCache(repId),
                repId, seid, SeidStatus.Active, Active.DontForce);
        }

        /// <summary>
        /// Requests Inactive status; the row still goes through CanCreateSeid, whose real status
        /// decides the sactive flag and which activator list receives the SEID.
        /// </summary>
        void ISeidStore.CreateInactiveSeid(
            RepId repId, SEID seid)
        {
            Repository.CreateSeid(
                mSeidQuery, mDataConn, mSeidActivator,
                mRepositorySeidCache.GetCache(repId),
                repId, seid, SeidStatus.Inactive, Active.DontForce);
        }

        /// <summary>
        /// Each SEID is created as active with DontForce, taking the lock once per SEID; SEIDs
        /// already present keep their existing rows.
        /// </summary>
        void ISeidStore.CreateSeidsForPush(
            RepId repId, List<SEID> seids)
        {
            Repository.CreateSeids(
                mSeidQuery, mDataConn, mSeidActivator,
                mRepositorySeidCache.GetCache(repId), repId, seids);
        }

        /// <summary>
        /// Rewrites the scode of every row whose code equals oldSeid.Data. It does this first in
        /// the repositories database, then in each repository whose database exists and is
        /// upgraded; other repositories are left as they are. Each database is updated on its own
        /// connection, so an exception in one leaves the databases before it already renamed.
        /// </summary>
        void ISeidStore.UpdateSeidData(SEID oldSeid, String newDataValue)
        {
            // Optimization: there is no need to open a transaction in this case
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                SeidDataUpdater.Update(mDataConn, conn, oldSeid, newDataValue);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            List<RepId> repIdList = mRepositoryQuery.GetRepIdList();

            foreach (RepId repId in repIdList)
            {
                bool bDbExists = mDatabaseControl.RepositoryDbExists(repId);
                bool bUpgraded = mUpgradeManager.IsRepositoryUpgraded(repId);
                if (bDbExists && bUpgraded)
                {
                    // Repository might not be upgraded
                    // Optimization: there is no need to open a transaction in this case
                    conn = mDataConn.GetRepositoryConnection(repId);
                    try
                    {
                        SeidDataUpdater.Update(mDataConn, conn, oldSeid, newDataValue);
                    }
                    finally
                    {
                        mDataConn.ReleaseConnection(conn);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Used by GetOrCreateRepositoriesSeid after its own lookup misses; Repositories.CreateSeid
        /// still returns the existing id if the SEID appeared in the meantime.
        /// </summary>
        internal long CreateRepositoriesSeid(
            SEID seid, SeidStatus requested, Active active,
            SeidCache repositoriesSeidCache)
        {
            return Repositories.CreateSeid(
                mSeidQuery, mDataConn, mSeidActivator,
                repositoriesSeidCache, seid, requested, active);
        }

        /// <summary>
        /// Keeps the activator's user lists current after an insert. The two special codes
        /// EVERY_USER_OR_GROUP and OWNER are never tracked, and any status other than Active is
        /// added as inactive.
        /// </summary>
        static void AddToActiveUserList(
            ISqlSeidActivator seidActivator, SEID seid, SeidStatus status)
        {
            if ( (seid.Data == "EVERY_USER_OR_GROUP") ||
                 (seid.Data == "OWNER") )
                return;

            if (status == SeidStatus.Active)
                seidActivator.AddNewActiveUser(seid);
            else
                seidActivator.AddNewInactiveUser(seid);
        }

        /// <summary>
        /// Builds the insert with literal values, storing sgroup and sactive as 'T' or 'F'. For
        /// example, a group SEID with data dev, id 12 and active status gives VALUES (12, 'dev',
        /// 'T', 'T'). Data O'Neil is written as 'O''Neil'.
        /// </summary>
        static string GetInsertQuery(
            SEID seid, long seidId, bool bActive)
        {
            char cActive = bActive ? 'T' : 'F';

            return string.Format(
                "INSERT INTO seid(iseidid, scode, sgroup, sactive) " +
                "VALUES ({0}, '{1}', '{2}', '{3}')",
                seidId, EscapeQuotes(seid.Data), seid.IsGroup ?
                'T' :
                'F', cActive);
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside its SQL literal; null is returned
        /// unchanged and string.Format then renders it as an empty literal.
        /// </summary>
        static string EscapeQuotes(string value)
        {
            if (value == null)
                return value;

            return value.Replace("'", "''");
        }

        /// <summary>
        /// Creation against a single repository database, serialized per repository by the locker.
        /// </summary>
        static class Repository
        {
            internal static void CreateSeids(
                SeidQuery seidQuery, DataConnection dataConn,
                ISqlSeidActivator seidActivator, SeidCache seidCache,
                RepId repId, List<SEID> seids)
            {
                foreach (SEID seid in seids)
                {
                    CreateSeid(seidQuery, dataConn, seidActivator, seidCache,
                        repId, seid,
                        SeidStatus.Active, Active.DontForce);
                }
            }

            /// <summary>
            /// Returns INVALID_ID for a null SEID without taking the lock. Under the repository
            /// lock it re-reads the id, so concurrent callers for the same SEID get the first
            /// caller's id instead of inserting twice. The insert, cache update and activator
            /// notification all finish before the lock is released, keeping them in step for other
            /// creators.
            /// </summary>
            internal static long CreateSeid(
                SeidQuery seidQuery, DataConnection dataConn,
                ISqlSeidActivator seidActivator, SeidCache seidCache,
                RepId repId, SEID seid, SeidStatus requestedStatus,
                Active active)
            {
                if (seid == null)
                    return INVALID_ID;

                ISeidCreatorLocker locker = SeidCreatorLockerProvider.GetSeidCreatorLocker();

                object lockObj = locker.AcquireRepositoryLock(repId);
                try
                {
                    long iSeidId = seidQuery.GetRepositorySeidId(repId, seid);
                    if (iSeidId != INVALID_ID)
                        return iSeidId;

                    SeidStatus realStatus;
                    // The stored status comes from realStatus, not requestedStatus, so a request
                    // for Active may be stored with another status.
                    UserCreationControl.CanCreateSeid(
                        seidActivator,
                        ServerSettings.Get().GetMaxUserNumber(),
                        seid, requestedStatus, active, out realStatus);

                    iSeidId = InsertSeidInDatabase(
                        dataConn, repId, seid, realStatus);

                    // The id is cached only after the insert has run, so an insert that throws
                    // leaves no cache entry.
                    seidCache.SetSeid(iSeidId, seid);

                    AddToActiveUserList(
                        seidActivator, seid, realStatus);

                    return iSeidId;
                }
                finally
                {
                    locker.ReleaseRepostioryLock(lockObj);
                }
            }

            /// <summary>
            /// Takes the next repository object id from the sequencer, then inserts the row on a
            /// connection from Conn, which picks the connection kind by provider.
            /// </summary>
            private static long InsertSeidInDatabase(
                DataConnection dataConn,
                RepId repId,
                SEID seid,
                SeidStatus status)
            {
                // When a repository is created this function will be called,
                // adding the owner as a repository user.
                // The Seid generator assumes that the object with Seids 0 and 1 are
                // created. It will use getMax + 1. Because of this, this using a lock
                // to make sure that insert xx and seid generation are made in the same
                // transaction is not needed.
                long seidId = dataConn.Sequencer.GetNextRepositoryObjectId(repId);

                mLog.InfoFormat("Creating new user or group {0}", seid.Data);

                // Conn.GetRepConnection and Conn.CloseConnection must be used as a pair, since
                // both choose their calls by provider.
                CmConnection conn = Conn.GetRepConnection(dataConn, repId);
                try
                {
                    bool bActive = status == SeidStatus.Active;
                    dataConn.ExecuteNonTransactedNonQuery(
                        conn, GetInsertQuery(seid, seidId, bActive));
                }
                finally
                {
                    Conn.CloseConnection(dataConn, conn);
                }

                return seidId;
            }
        }

        /// <summary>
        /// Same creation flow as Repository, but on the shared repositories database under one
        /// global lock.
        /// </summary>
        static class Repositories
        {
            /// <summary>
            /// Mirrors Repository.CreateSeid; the lookup uses the cache passed in, and the same
            /// cache receives the new id.
            /// </summary>
            internal static long CreateSeid(
                SeidQuery seidQuery, DataConnection dataConn,
                ISqlSeidActivator seidActivator, SeidCache seidCache,
                SEID seid, SeidStatus requested, Active active)
            {
                if (seid == null)
                    return INVALID_ID;

                ISeidCreatorLocker locker = SeidCreatorLockerProvider.GetSeidCreatorLocker();

                object lockObj = locker.AcquireRepositoriesLock();
                try
                {
                    long iSeidId = seidQuery.GetRepositoriesSeidId(
                        seid, seidCache);
                    if (iSeidId != INVALID_ID)
                        return iSeidId;

                    SeidStatus realStatus;
                    UserCreationControl.CanCreateSeid(
                        seidActivator,
                        ServerSettings.Get().GetMaxUserNumber(),
                        seid, requested, active, out realStatus);

                    iSeidId = InsertSeidInDatabase(dataConn, seid, realStatus);

                    seidCache.SetSeid(iSeidId, seid);

                    AddToActiveUserList(seidActivator, seid, realStatus);

                    return iSeidId;
                }
                finally
                {
                    locker.ReleaseRepositoriesLock(lockObj);
                }
            }

            /// <summary>
            /// The id comes from the repositories sequence rather than a per-repository one; the
            /// insert uses the same provider-dependent connection handling.
            /// </summary>
            static long InsertSeidInDatabase(
                DataConnection dataConn,
                SEID seid,
                SeidStatus status)
            {
                long seidId = dataConn.Sequencer.GetNextRepositoriesObjectId();

                mLog.InfoFormat("Creating new user or group {0}", seid.Data);

                bool bActive = status == SeidStatus.Active;
                CmConnection conn = Conn.GetRepositoriesConnection(dataConn);
                try
                {
                    dataConn.ExecuteNonTransactedNonQuery(
                        conn, GetInsertQuery(seid, seidId, bActive));
                }
                finally
                {
                    Conn.CloseConnection(dataConn, conn);
                }
                return seidId;
            }
        }

        /// <summary>
        /// Matches on the old code only, not on sgroup, so a user and a group that share that code
        /// are both renamed; quotes in both values are doubled.
        /// </summary>
        static class SeidDataUpdater
        {
            internal static void Update(
                DataConnection dataConn, CmConnection conn, SEID oldSeid, string newDataValue)
            {
                string strQuery = string.Format(
                    "UPDATE seid SET scode = '{0}' WHERE scode = '{1}'",
                    EscapeQuotes(newDataValue), EscapeQuotes(oldSeid.Data));

                dataConn.ExecuteNonQuery(conn, strQuery);
            }
        }

        /// <summary>
        /// Chooses connections by provider. With SQLite the regular connections are fetched and
        /// released. Other providers get a non-transacted connection that has to be opened
        /// explicitly and is closed with ForceClose.
        /// </summary>
        static class Conn
        {
            static bool IsSqLite(DataConnection dataConn)
            {
                return dataConn.Provider == ProviderName.sqlite;
            }

            internal static CmConnection GetRepConnection(
                DataConnection dataConn,
                RepId repId)
            {
                if (IsSqLite(dataConn))
                    return dataConn.GetRepositoryConnection(repId);

                // Optimization. There is no need to open a transaction in this case
                CmConnection conn = dataConn.GetNonTransactedRepositoryConnection(
                    repId);
                dataConn.DoOpenConn(conn);
                return conn;
            }

            internal static CmConnection GetRepositoriesConnection(
                DataConnection dataConn)
            {
                if (IsSqLite(dataConn))
                    return dataConn.GetRepositoriesConnection();

                // Optimization. There is no need to open a transaction in this case
                CmConnection conn = dataConn.GetNonTransactedRepositoriesConnection();
                dataConn.DoOpenConn(conn);

                return conn;
            }

            internal static void CloseConnection(
                DataConnection dataConn, CmConnection conn)
            {
                if (IsSqLite(dataConn))
                {
                    dataConn.ReleaseConnection(conn);
                    return;
                }

                // Optimization. There is no need to open a transaction in this case
                if (conn != null)
                    dataConn.ForceClose(conn);
            }
        }

        IDatabaseControl mDatabaseControl;
        IUpgradeManager mUpgradeManager;

        ISqlSeidActivator mSeidActivator;
        DataConnection mDataConn;
        IRepositoryQuery mRepositoryQuery;
        SeidQuery mSeidQuery;

        /// <summary>
        /// Supplies the SeidCache of each repository for the Repository create path.
        /// </summary>
        RepositorySeidCache mRepositorySeidCache;

        /// <summary>
        /// Sentinel returned by the lookups, and by the create paths when the SEID is null.
        /// </summary>
        const long INVALID_ID = -1;

        static ILog mLog = LogManager.GetLogger("Security");
    }
}

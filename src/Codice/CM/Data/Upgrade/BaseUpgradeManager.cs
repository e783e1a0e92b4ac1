/*
 * Drives schema upgrades. It sorts its commands by target version, upgrades the shared
 * repositories database, then each repository database. For each database it runs every command
 * whose target exceeds the version read beforehand, recording that target after each step.
 * Database calls go through ExecuteServerTransactedCall.Run, so small nested classes wrap a
 * parameterized call as a parameterless method and carry its result back. Repositories whose
 * version can't be read are retried on later passes up to a limit, and the failures of the latest
 * pass are published under a reader-writer lock for IsRepositoryUpgraded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using Codice.LogWrapper;

using Codice.CM.Server;
using Codice.CM.Common;

namespace Codice.CM.Data.Upgrade
{
    public class BaseUpgradeManager : IUpgradeManager
    {
        /// <summary>
        /// Equals the target of the newest command shown, MySqlUpgrade65To66.
        /// </summary>
        public const int CurrentDatabaseVersion = 66;

        /// <summary>
        /// Holds BaseUpgradeCommand objects; it is filled by this and derived constructors and
        /// sorted in place on each UpgradeRepositories call.
        /// </summary>
        protected ArrayList mCommandList = new ArrayList();

        IRepositoryQuery mRepositoryQuery;
        IDatabaseInfo mDatabaseInfo;

        private static readonly ILog mLog = 
            LogManager.GetLogger("DatabaseUpgrade");

        /// <summary>
        /// Repositories that failed in the last finished pass, keyed by RepId with the exception as
        /// value; null until a pass with at least one repository ends.
        /// </summary>
        Hashtable mNotUpgradedRepositories;
        /// <summary>
        /// Per-repository count of passes in which the version could not be read; kept across
        /// passes so the limit spans several calls.
        /// </summary>
        private Hashtable mNotConnectedRepositories = new Hashtable();
        ReaderWriterLock mRWLock = new ReaderWriterLock();
        /// <summary>
        /// Number of passes in which a repository's version read may fail and still be retried; see
        /// AddRetryInConnectionToRep.
        /// </summary>
        private int RETRIES_IN_CONNECTION = 3;

        protected internal BaseUpgradeManager()
        {
            mCommandList.Add(new Upgrade51To52());
            mCommandList.Add(new Upgrade52To53());
            mCommandList.Add(new Upgrade54To55());
            mCommandList.Add(new Upgrade57To58());
            mCommandList.Add(new Upgrade58To59());
        }

        internal void Initialize(
            DataConnection dataConn,
            IDataManager dataManager,
            IRepositoryQuery repositoryQuery,
            IDatabaseInfo databaseInfo,
            SqlDataQuery sqlDataQuery,
            SqlDataStore sqlDataStore)
        {
            mDatabaseInfo = databaseInfo;
            mRepositoryQuery = repositoryQuery;

            foreach (BaseUpgradeCommand cmd in mCommandList)
            {
                // Every command gets the same data objects, so no command may run before
                // Initialize.
                cmd.Initialize(dataConn, dataManager, databaseInfo, sqlDataStore, sqlDataQuery);
            }
        }

        public bool UpgradeRepositories()
        {
            // An ascending sort by target applies steps in order, for example 58 before 59.
            mCommandList.Sort(new CommandComparer());

            // The repositories database is upgraded first; an exception from it ends the call
            // before any repository is touched.
            UpgradeRepositoriesDB();
            return UpgradeRepositoryDDBB();
        }

        int GetDBVersion(BaseDBVersionManager dbVersionManager)
        {
            // The version manager stores the value inside the call, and it is read out after Run
            // returns.
            ExecuteServerTransactedCall.Run(
                dbVersionManager.GetDBVersion);

            return dbVersionManager.Version;
        }

        void UpgradeRepositoriesDB()
        {
            int version = GetDBVersion(
                new RepositoriesDBVersionManager(mDatabaseInfo));

            // The version is read once; each needed command then runs and records its own target,
            // so a database at 57 runs the 58 step before the 59 step, among others.
            foreach (BaseUpgradeCommand cmd in mCommandList)
            {
                if (!cmd.IsNeeded(version))
                    continue;

                RunRepositoriesUpgrade run = new RunRepositoriesUpgrade( cmd );
                // The command and its version update run inside one Run call; an exception stops
                // the loop and leaves later steps unrun.
                ExecuteServerTransactedCall.Run(run.UpgradeRepositories);
            }
        }

        private bool UpgradeRepositoryDDBB()
        {
            // Collects failures for this pass only and replaces the published set at the end.
            Hashtable reposError = new Hashtable();

            GetAllRepositories getAllReps = new GetAllRepositories(mRepositoryQuery);
            ExecuteServerTransactedCall.Run(getAllReps.Calculate);
            List<RepId> repIdList = getAllReps.GetAllRepositoriesIds();

            // With no repositories nothing runs and the published set stays as it was.
            if (repIdList.Count == 0)
            {
                return true;
            }

            foreach (RepId repId in repIdList)
            {
                try
                {
                    // true means the version was read and every needed step ran, so the
                    // repository's retry count is cleared.
                    if (UpgradeRepositoryDB(repId))
                    {
                        DeleteRepositoryFromNotConnected(repId);
                        continue;
                    }

                    // The version read failed; while retries remain, the repository stays out of
                    // this pass's error set.
                    if (AddRetryInConnectionToRep(repId)) continue;

                    // Counts go 1, 2 and 3 over the first three failing passes; the fourth failing
                    // pass finds 3, logs this error and clears the count.
                    string error = string.Format("Limit of retries connecting with the repository {0}", repId);
                    mLog.Error(error);
                    reposError.Add (repId, new Exception(error));
                    DeleteRepositoryFromNotConnected(repId);
                }
                catch (Exception ex)
                {
                    // An exception from an upgrade step marks the repository as failed; any retry
                    // count it has is left in place.
                    mLog.ErrorFormat("There was a problem trying to upgrade repository {0}. {1} {2}",
                        repId, ex.Message, ex.StackTrace);
                    reposError.Add(repId, ex);
                }
            }

            SetNotUpgradedReps(reposError);

            // Any repository still holding a retry count makes the result false, since counts
            // never exceed the limit; false asks for another pass.
            if (NeedRetriesSomeRepository())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the version can't be read; exceptions from the steps themselves
        /// propagate to the caller's catch.
        /// </summary>
        bool UpgradeRepositoryDB(RepId repId)
        {
            int version;

            try
            {
                version = GetDBVersion(
                    new RepositoryDBVersionManager(mDatabaseInfo, repId));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was a problem trying to connect to repository {0}. {1} {2}",
                    repId, ex.Message, ex.StackTrace);
                return false;
            }

            foreach (BaseUpgradeCommand cmd in mCommandList)
            {
                if (!cmd.IsNeeded(version))
                    continue;

                RunRepositoryUpgrade run = new RunRepositoryUpgrade(cmd, repId);
                ExecuteServerTransactedCall.Run(run.UpgradeRepository);
            }
            return true;
        }

        bool AddRetryInConnectionToRep(RepId repId)
        {
            // The first failure starts the count at 0 before the comparison.
            if (mNotConnectedRepositories[repId] == null) mNotConnectedRepositories[repId] = 0;
            int count = (int)mNotConnectedRepositories[repId];
            if (count < RETRIES_IN_CONNECTION)
            {
                mNotConnectedRepositories[repId] = count+1;
                return true;
            }
            return false;
        }

        bool NeedRetriesSomeRepository()
        {
            bool needRetries = false;
            foreach (RepId repId in mNotConnectedRepositories.Keys)
            {
                if (mNotConnectedRepositories[repId] != null)
                {
                    int countRetries = (int)mNotConnectedRepositories[repId];
                    if (countRetries <= RETRIES_IN_CONNECTION) needRetries = true;
                }
            }
            return needRetries;
        }

        void DeleteRepositoryFromNotConnected(RepId repId)
        {
            mNotConnectedRepositories.Remove(repId);
        }

        void SetNotUpgradedReps(Hashtable list)
        {
            // The table is swapped whole under the writer lock and never changed in place, so
            // readers always see one pass's result.
            mRWLock.AcquireWriterLock(-1);

            try
            {
                mNotUpgradedRepositories = list;
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Before any pass has published a set, every repository counts as upgraded; a repository
        /// still within its retry limit is also reported as upgraded, since it isn't in the failure
        /// set.
        /// </summary>
        public bool IsRepositoryUpgraded(RepId repId)
        {
            mRWLock.AcquireReaderLock(-1);

            try
            {
                if (mNotUpgradedRepositories == null)
                    return true;

                return !mNotUpgradedRepositories.Contains(repId);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Lets the repository list be fetched through ExecuteServerTransactedCall.Run and read
        /// afterwards; the list is null until Calculate has run.
        /// </summary>
        class GetAllRepositories
        {
            List<RepId> mList;
            IRepositoryQuery mRepositoryQuery;

            internal GetAllRepositories(IRepositoryQuery repositoryQuery)
            {
                mRepositoryQuery = repositoryQuery;
            }

            internal void Calculate()
            {
                mList = mRepositoryQuery.GetRepIdList();
            }

            internal List<RepId> GetAllRepositoriesIds()
            {
                return mList;
            }
        }

        /// <summary>
        /// Same pattern for versions: GetDBVersion stores the value and Version returns it, which
        /// is 0 until GetDBVersion is called.
        /// </summary>
        abstract class BaseDBVersionManager
        {
            protected int mVersion;

            internal BaseDBVersionManager(){}

            internal int Version { get { return mVersion; } }
            internal abstract void GetDBVersion();
        }

        class RepositoriesDBVersionManager : BaseDBVersionManager
        {
            IDatabaseInfo mDbInfo;

            internal RepositoriesDBVersionManager(IDatabaseInfo dbInfo)
            {
                mDbInfo = dbInfo;
            }

            internal override void GetDBVersion()
            {
                mVersion = mDbInfo.GetRepositoriesDatabaseVersion();
            }
        }

        class RepositoryDBVersionManager : BaseDBVersionManager
        {
            RepId mRepId;
            IDatabaseInfo mDbInfo;

            internal RepositoryDBVersionManager(IDatabaseInfo dbInfo, RepId repId)
            {
                mRepId = repId;
                mDbInfo = dbInfo;
            }

            internal override void GetDBVersion()
            {
                mVersion = mDbInfo.GetRepositoryDatabaseVersion( mRepId );
            }
        }

        class BaseRunUpgrade
        {
            protected BaseUpgradeCommand mCmd;

            internal BaseRunUpgrade(BaseUpgradeCommand cmd)
            {
                mCmd = cmd;
            }
        }

        class RunRepositoriesUpgrade : BaseRunUpgrade
        {
            internal RunRepositoriesUpgrade(BaseUpgradeCommand cmd)
                : base(cmd)
            {
            }

            /// <summary>
            /// The version is recorded only after the command returns without throwing; its bool
            /// result is not checked.
            /// </summary>
            internal void UpgradeRepositories()
            {
                mCmd.UpgradeRepositories();
                mCmd.mDatabaseInfo.SetRepositoriesDatabaseVersion(mCmd.mTargetDatabaseVersion);
            }
        }

        class RunRepositoryUpgrade : BaseRunUpgrade
        {
            RepId mRepId;

            internal RunRepositoryUpgrade(
                BaseUpgradeCommand cmd, RepId repId)
                : base(cmd)
            {
                mRepId = repId;
            }

            /// <summary>
            /// The repository version is recorded only if UpgradeRepository returns without
            /// throwing; its bool result is ignored.
            /// </summary>
            internal void UpgradeRepository()
            {
                mCmd.UpgradeRepository(mRepId);
                mCmd.mDatabaseInfo.SetRepositoryDatabaseVersion(mRepId, mCmd.mTargetDatabaseVersion);
            }
        }

        /// <summary>
        /// Orders commands by ascending mTargetDatabaseVersion; items that are not
        /// BaseUpgradeCommand make the casts throw.
        /// </summary>
        class CommandComparer : IComparer
        {
            public int Compare(
                object x,
                object y)
            {
                BaseUpgradeCommand xUpgrade = (BaseUpgradeCommand)x;
                BaseUpgradeCommand yUpgrade = (BaseUpgradeCommand)y;

                return xUpgrade.mTargetDatabaseVersion.CompareTo(yUpgrade.mTargetDatabaseVersion);
            }
        }
    }
}

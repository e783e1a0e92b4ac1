/*
 * Holds the process-wide backend and routes calls to it: either a file-system datalayer or a SQL
 * datalayer. The SQL datalayer is kept either as one shared instance or as one instance per thread
 * in the nested SqlDatalayerAzure holder. Initialize picks the backend from the server's two
 * configuration file paths, and Reload swaps it at runtime; while Reload runs, the volatile flag
 * makes Fs() and Sql() throw, and so IsFsDatalayer and every factory built on it throw too. Most
 * public methods check IsFsDatalayer first and then forward to the file-system backend, do
 * nothing, or throw NotImplementedException where only SQL supports the operation. In per-thread
 * mode, a thread's datalayer must be created, normally by ExecuteServerTransactedCall, before
 * Sql() can return it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Data.Sequence;
using Codice.CM.Data.SqlServerAzure;
using Codice.CM.Data.TreeReader;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using DatalayerFs;
using DatalayerFs.Testing;

namespace Codice.CM.Data
{
    public class Datalayer
    {
        /// <summary>
        /// True whenever a file-system datalayer is loaded; because it calls Fs(), reading it
        /// during Reload throws instead of returning false.
        /// </summary>
        public static bool IsFsDatalayer { get { return Fs() != null; } }

        public static void Initialize()
        {
            var fsConfFilePath = ServerConf.Get().GetFsConfFilePath();
            var dbConfFilePath = ServerConf.Get().GetDbConfFilePath();

            // The file-system backend is chosen whenever the configuration check selects it,
            // before any SQL mode is considered.
            if (IsFsDatalayerConfigured(fsConfFilePath, dbConfFilePath))
            {
                mFsDatalayer = FsDatalayer.BuildFromFsConf(fsConfFilePath);
                return;
            }

            // In per-call mode mSqlDatalayer stays null, so Sql() falls through to the
            // thread-keyed holder.
            if (ServerConf.Get().UseNewDatalayerPerCall())
            {
                InitializeSqlDatalayerPerCall(ConnectionConfig.InitializeFromDefaultFile());
                return;
            }

            mSqlDatalayer = SqlDatalayer.InitializeFromDefaultDbConf();
        }

        /// <summary>
        /// Each transacted server call creates the calling thread's datalayer when it starts and
        /// releases it when it ends.
        /// </summary>
        static void InitializeSqlDatalayerPerCall(ConnectionConfig config)
        {
            // The holder builds one DataConnection here and passes it to every per-thread
            // datalayer it creates later.
            mSqlDatalayerAzure = new SqlDatalayerAzure(config);
            ExecuteServerTransactedCall.SetBeginRunDelegate(
                mSqlDatalayerAzure.CreateSqlDatalayerForThisThread);
            ExecuteServerTransactedCall.SetEndRunDelegate(
                mSqlDatalayerAzure.CleanSqlDatalayerForThisThread);
        }

        /// <summary>
        /// Swaps the backend in place. It captures the old instances, decides whether the backend
        /// kind or its connection changes, and closes the old instances. It then clears global
        /// caches when either changed and builds the new backend the same way Initialize would.
        /// </summary>
        public static void Reload()
        {
            // Set before anything else, so concurrent callers of Fs(), Sql() and IsFsDatalayer
            // fail fast instead of reading half-swapped fields; the finally block always clears
            // it.
            mReloadingDatalayer = true;

            try
            {
                FsDatalayer previousFsDatalayer = mFsDatalayer;
                SqlDatalayer previousSqlDatalayer = mSqlDatalayer;
                // Both fields are cleared before the new backend is built, so if parsing or
                // building throws, the server is left with no datalayer rather than the old one.
                // An existing per-thread SQL holder is not touched here.
                mFsDatalayer = null;
                mSqlDatalayer = null;

                var fsConfFilePath = ServerConf.Get().GetFsConfFilePath();
                var dbConfFilePath = ServerConf.Get().GetDbConfFilePath();

                bool bWasFsDatalayer = previousFsDatalayer != null;
                var bWillBeFsDatalayer = IsFsDatalayerConfigured(fsConfFilePath, dbConfFilePath);

                // True exactly when the backend kind flips, in either direction: SQL to file
                // system or file system to SQL.
                bool bDatalayerTypeChange = bWillBeFsDatalayer && !bWasFsDatalayer
                    || !bWillBeFsDatalayer && bWasFsDatalayer;

                // have to look if the connection changes
                bool bConnectionChange = false;

                // Only the configuration for the backend that will be active is parsed; the other
                // one stays null.
                FsConf newFsConfig = bWillBeFsDatalayer ?
                    FsConfParser.ParseFile(fsConfFilePath, DefaultJetStorageDirectoryPath.Get()) : null;
                var newConnConfig = bWillBeFsDatalayer ?
                    null : ConnectionConfig.InitializeFromDefaultFile();

                // Connection changes are compared only within the same backend kind, since a kind
                // flip is already covered by bDatalayerTypeChange; starting from per-thread SQL,
                // previousSqlDatalayer is null, so bConnectionChange stays false.
                if (bWillBeFsDatalayer && previousFsDatalayer != null)
                {
                    bConnectionChange =
                        previousFsDatalayer.WillConnectionChange(newFsConfig);
                }

                if (!bWillBeFsDatalayer && previousSqlDatalayer != null)
                {
                    bConnectionChange =
                        previousSqlDatalayer.WillConnectionChange(newConnConfig);
                }

                // The previous instances are closed in every case, even when neither the kind nor
                // the connection changes, because a new instance replaces them below.
                if (previousFsDatalayer != null)
                    previousFsDatalayer.CloseAllFiles();

                if (previousSqlDatalayer != null)
                    previousSqlDatalayer.CloseAllConnections();

                if (previousFsDatalayer != null)
                    previousFsDatalayer.ResetCaches();

                // clear all if there is a datalayer type shift or the connection is going to change.
                if (bDatalayerTypeChange || bConnectionChange)
                {
                    CacheManager.ClearAll();
                    // The shared user activator holds the old connection; the new backend builds its own.
                    CacheManager.UnregisterSingleCacheForAllOrganizations(SqlSeidActivator.CACHE_ID);
                }

                // Example: the fs conf file now exists and the old backend was SQL, so
                // bDatalayerTypeChange is true, the caches were cleared above, and a new
                // file-system datalayer is built from the parsed config.
                if (bWillBeFsDatalayer)
                {
                    mFsDatalayer = FsDatalayer.Build(newFsConfig);
                    return;
                }

                if (ServerConf.Get().UseNewDatalayerPerCall())
                {
                    // The per-thread holder is created only if none exists yet; an existing holder
                    // is kept as it is.
                    if (mSqlDatalayerAzure == null)
                        InitializeSqlDatalayerPerCall(newConnConfig);
                    return;
                }

                mSqlDatalayer = SqlDatalayer.Initialize(newConnConfig);
            }
            finally
            {
                mReloadingDatalayer = false;
            }
        }

        public static void ResetDatayalerFsCachesForTesting()
        {
            //check IsFsDatayer to avoid Initializing sql in sql backend test
            if (IsFsDatalayer)
                Fs().ResetCaches();
        }

        /// <summary>
        /// Returns the connection config in both cases; on the file-system branch its server db
        /// path is set to the file-system base path.
        /// </summary>
        public static ConnectionConfig InitializeForTesting(string dataPath)
        {
            // The db conf file contains the absolute path to the datalayer,
            // so we need to read it only to override it later.
            ConnectionConfig connConfig = ConnectionConfig.FromFileForTesting(
                ServerConf.Get().GetDbConfFilePath());

            var fsConfFilePath = ServerConf.Get().GetFsConfFilePath();
            var dbConfFilePath = ServerConf.Get().GetDbConfFilePath();

            if (IsFsDatalayerConfigured(fsConfFilePath, dbConfFilePath))
            {
                if (mFsDatalayer != null)
                    mFsDatalayer.CloseAllFiles();

                FsConf fsConfig = FsConfParser.ParseFile(
                    fsConfFilePath, DefaultJetStorageDirectoryPath.Get());

                // A null or empty dataPath keeps the base path read from the conf file.
                if (!string.IsNullOrEmpty(dataPath))
                    fsConfig.BasePath = dataPath;

                mFsDatalayer = FsDatalayer.Build(fsConfig);
                connConfig.SetServerDbPath(fsConfig.BasePath);
                return connConfig;
            }

            if (!string.IsNullOrEmpty(dataPath))
                connConfig.SetServerDbPath(dataPath);

            mSqlDatalayer = SqlDatalayer.Initialize(connConfig);

            return connConfig;
        }

        /// <summary>
        /// Requires the file-system backend, and closes its files before the rebuilt instance takes
        /// over.
        /// </summary>
        public static void UpdateFsConfigurationForTesting(FsConf conf)
        {
            if (!IsFsDatalayer)
                throw new NotSupportedException("Jet is not the current backend");

            mFsDatalayer.CloseAllFiles();
            mFsDatalayer = FsDatalayer.Build(conf);
        }

        public static void ResetSequencerForTesting()
        {
            if (IsFsDatalayer)
            {
                mFsDatalayer.ResetSequencerForTesting();
                return;
            }

            if (!ServerConf.Get().UseNewDatalayerPerCall())
            {
                if (mSqlDatalayer != null)
                    mSqlDatalayer.ResetSequencerForTesting();
                return;
            }

            // In per-thread mode, a thread without its own datalayer is skipped silently rather
            // than letting GetSqlDatalayer throw.
            if (mSqlDatalayerAzure == null || !mSqlDatalayerAzure.InitializedForThread())
                return;

            mSqlDatalayerAzure.GetSqlDatalayer().ResetSequencerForTesting();
        }

        public static void InitializeForAzure(
            DbConfig dbConfig,
            ISqlServerAzureConnectionStringProvider azureConnStringProvider,
            IRepServerOwnerCache repServerOwnerCache,
            ICloudSequenceStatus azureSequenceStatus,
            ISqlServerAzureAttachedVirtualDbUpdater azureAttachedVirtualDbUpdater)
        {
            // Sets up the per-thread holder from a DbConfig and the supplied providers, then wires
            // its create and clean methods into every transacted server call, as the per-call
            // setup from a connection config does.
            mSqlDatalayerAzure = new SqlDatalayerAzure(
                dbConfig, azureConnStringProvider, repServerOwnerCache,
                azureSequenceStatus, azureAttachedVirtualDbUpdater);

            ExecuteServerTransactedCall.SetBeginRunDelegate(
                mSqlDatalayerAzure.CreateSqlDatalayerForThisThread);
            ExecuteServerTransactedCall.SetEndRunDelegate(
                mSqlDatalayerAzure.CleanSqlDatalayerForThisThread);
        }

        public static void PreloadRecentlyUsedChangesets()
        {
            if (IsFsDatalayer)
            {
                mFsDatalayer.PreloadRecentlyUsedChangesets();
                return;
            }

            Sql().PreloadRecentlyUsedChangesets();
        }

        public static void SaveRecentlyUsedChangesets()
        {
            if (IsFsDatalayer)
            {
                mFsDatalayer.SaveRecentlyUsedChangesets();
                return;
            }

            Sql().SaveRecentlyUsedChangesets();
        }

        public static void CheckCommentLimit(string comment)
        {
            if (IsFsDatalayer)
            {
                mFsDatalayer.CheckCommentLimit(comment);
                return;
            }

            Sql().CheckCommentLimit(comment);
        }

        public static int GetCommentLimit()
        {
            // Returns 0 for the file-system backend without consulting it; only SQL reports a
            // configured limit.
            if (IsFsDatalayer)
            {
                return 0;
            }

            return Sql().GetCommentLimit();
        }

        public static void SetDatalayerParameters(
            string path,
            string prefix,
            string suffix)
        {
            // The file-system datalayer is rebuilt: an empty path falls back to the default
            // storage directory, the path is made absolute, and the conf file is reparsed with the
            // prefix and suffix; for SQL the three values are forwarded unchanged.
            if (IsFsDatalayer)
            {
                mFsDatalayer.CloseAllFiles();

                if (string.IsNullOrEmpty(path))
                    path = DefaultJetStorageDirectoryPath.Get();

                FsConf fsconfig = FsConfParser.ParseFile(
                    ServerConf.Get().GetFsConfFilePath(),
                    Path.GetFullPath(path), prefix, suffix);
                mFsDatalayer = FsDatalayer.Build(fsconfig);
                return;
            }

            Sql().SetServerParameters(path, prefix, suffix);
        }

        // TakeRepositorySequenceSnapshot (s<>null) - is called always for public repositories.
        // TakeRepositorySequenceSnapshot (s==null) - is called on replication when
        // the repository was modified only by other repository (for example create/destroy a branch)
        public static void TakeRepositorySequenceSnapshot(RepId repId, string s)
        {
            // No-op under the file-system backend.
            if (IsFsDatalayer)
                return;

            Sql().TakeRepositorySequenceSnapshot(repId, s);
        }

        public static void ValidateOrganizationTreeCaches(TextWriter writer)
        {
            // This and the following SQL-only operations throw NotImplementedException under the
            // file-system backend rather than returning a default.
            if (IsFsDatalayer)
                throw new NotImplementedException();

            Sql().ValidateOrganizationTreeCaches(writer);
        }

        public static List<IBaseCache> GetTreeCaches()
        {
            if (IsFsDatalayer)
                throw new NotImplementedException();

            return Sql().GetTreeCaches();
        }

        public static ICloudSeidResolver CreateSeidIdResolver(RepId repId)
        {
            if (IsFsDatalayer)
                throw new NotImplementedException();

            return Sql().CreateSeidIdResolver(repId);
        }

        public static long GetTreeReaderReadTime()
        {
            // Reads a static timer from DbTreeReader without checking which backend is active.
            return DbTreeReader.GetReadTreeTime();
        }

        public static TestOperationsExecutor GetTestOperationsExecutor()
        {
            // Returns null under SQL, so callers must handle a missing executor.
            if (!IsFsDatalayer)
                return null;

            return Fs().GetTestOperationsExecutor();
        }

        /// <summary>
        /// Returns null when SQL is active, and throws while Reload runs.
        /// </summary>
        internal static FsDatalayer Fs()
        {
            if (mReloadingDatalayer)
                throw new Exception("Datalayer is being reconfigured now");
            return mFsDatalayer;
        }

        /// <summary>
        /// Prefers the shared SQL instance; otherwise asks the per-thread holder, which throws
        /// unless the calling thread has created its datalayer.
        /// </summary>
        internal static SqlDatalayer Sql()
        {
            if (mReloadingDatalayer)
                throw new Exception("Datalayer is being reconfigured now");

            if (mSqlDatalayer != null)
            {
                return mSqlDatalayer;
            }

            return mSqlDatalayerAzure.GetSqlDatalayer();
        }

        /// <summary>
        /// A fixed name for the file-system backend, the connection's provider for shared SQL, or
        /// the holder's configured provider in per-thread mode.
        /// </summary>
        public static string GetBackendName()
        {
            if (IsFsDatalayer)
                return "jet";

            if (mSqlDatalayer != null)
                return mSqlDatalayer.GetDataConnection().Provider.ToString();

            return mSqlDatalayerAzure.GetBackendName();
        }

        /// <summary>
        /// Manual counterparts of the delegates set on ExecuteServerTransactedCall; each create
        /// must be matched by one cleanup on the same thread, because entries are counted per
        /// thread id.
        /// </summary>
        public static void CreateAzureDatalayerForThisThread()
        {
            mSqlDatalayerAzure.CreateSqlDatalayerForThisThread();
        }

        public static void CleanupAzureDatalayerForThisThread()
        {
            mSqlDatalayerAzure.CleanSqlDatalayerForThisThread();
        }

        public static string CheckTeamEditionConfiguration(
            string fsConfFilePath,
            string dbConfFilePath)
        {
            // Empty string when the file-system backend would be selected; otherwise the SQL check
            // on the db conf file decides.
            if (IsFsDatalayerConfigured(fsConfFilePath, dbConfFilePath))
                return string.Empty;

            return SqlDatalayer.CheckTeamEditionConfiguration(dbConfFilePath);
        }

        public static DataConnection GetDataConnectionForTesting()
        {
            if (IsFsDatalayer)
                throw new NotImplementedException();

            return Sql().GetDataConnection();
        }

        public static DatabaseCreator BuildDatabaseCreatorForTesting()
        {
            if (IsFsDatalayer)
                throw new NotImplementedException();

            return Sql().BuildDatabaseCreatorForTesting();
        }

        public static char GetModuleSeparatorForTesting()
        {
            if (IsFsDatalayer)
                throw new NotImplementedException();

            return Sql().GetModuleSeparatorForTesting();
        }

        public static void CleanRepServerOwnerCacheForTesting()
        {
            if (IsFsDatalayer)
                return;

            Sql().CleanRepServerOwnerCacheForTesting();
        }

        public static long CreateSeidOnRepositoriesForTesting(SEID seid, bool bIsActive)
        {
            return Sql().CreateSeidOnRepositoriesForTesting(seid, bIsActive);
        }

        public static void CloseAllConnections()
        {
            if (IsFsDatalayer)
            {
                mFsDatalayer.CloseAllFiles();
                return;
            }

            // In per-thread mode, a thread with no datalayer of its own has nothing to close, and
            // calling Sql() would throw.
            if (mSqlDatalayerAzure != null && !mSqlDatalayerAzure.InitializedForThread())
                return;

            Sql().CloseAllConnections();
        }

        public static void CleanIncompleteTransactions()
        {
            // Runs only for the file-system backend, and only on a single-instance server.
            if (!IsFsDatalayer)
                return;

            if (ServerConf.Get().IsMultiInstanceServer())
                return;

            Fs().CleanIncompleteExplicitTransactions();
        }

        public static void RegisterExplicitTransaction(
            RepId repId, Guid trId, int timeoutInMs)
        {
            // Explicit-transaction tracking exists only in the file-system backend; under SQL
            // these calls return at once.
            if (!IsFsDatalayer)
                return;

            // The backend takes the transaction id before the repository id, the reverse of this
            // method's parameters.
            Fs().RegisterExplicitTransaction(trId, repId, timeoutInMs);
        }

        public static void RegisterTransactionPendingToFinish(Guid trId)
        {
            if (!IsFsDatalayer)
                return;

            Fs().RegisterTransactionPendingToFinish(trId);
        }

        public static bool IsFsDatalayerConfigured()
        {
            return IsFsDatalayerConfigured(
                ServerConf.Get().GetFsConfFilePath(),
                ServerConf.Get().GetDbConfFilePath());
        }

        /// <summary>
        /// An empty fs path gives false, and an existing fs conf file gives true. Otherwise a
        /// missing db conf file also gives true, so a server with neither file defaults to the
        /// file-system backend. Only a present db conf file with no fs conf file gives false.
        /// </summary>
        static bool IsFsDatalayerConfigured(string fsConfFilePath, string dbConfFilePath)
        {
            if (string.IsNullOrEmpty(fsConfFilePath))
                return false;

            if (File.Exists(fsConfFilePath))
                return true;

            if (!File.Exists(dbConfFilePath))
                return true;

            return false;
        }

        /// <summary>
        /// Keeps one SqlDatalayer per thread id, all built over one DataConnection, with a
        /// reference count so nested begin and end calls on the same thread share one instance.
        /// </summary>
        class SqlDatalayerAzure
        {
            internal SqlDatalayerAzure(
                DbConfig config,
                ISqlServerAzureConnectionStringProvider provider,
                IRepServerOwnerCache repServerOwnerCache,
                ICloudSequenceStatus azureSequenceStatus,
                ISqlServerAzureAttachedVirtualDbUpdater attachedVirtualDbUpdater)
            {
                mDbConfig = config;

                mDataConn = SqlDatalayer.BuildDataConnectionForAzure(
                    config, provider, azureSequenceStatus, attachedVirtualDbUpdater);

                mRepServerOwnerCache = repServerOwnerCache;
            }

            internal SqlDatalayerAzure(ConnectionConfig config)
            {
                mConnectionConfig = config;
                mDataConn = SqlDatalayer.BuildDataConnection(mConnectionConfig);
            }

            /// <summary>
            /// True when the current thread id has an entry in the map.
            /// </summary>
            internal bool InitializedForThread()
            {
                return mSqlDatalayers.ContainsKey(ThreadInfo.GetCurrentThreadId());
            }

            internal SqlDatalayer GetSqlDatalayer()
            {
                lock (mLock)
                {
                    SqlDatalayerEntry entry;
                    if (!mSqlDatalayers.TryGetValue(ThreadInfo.GetCurrentThreadId(), out entry))
                    {
                        throw new Exception(
                            "Can't find the SqlDatalayer for thread " +
                            ThreadInfo.GetCurrentThreadId());
                    }

                    return entry.SqlDatalayer;
                }
            }

            /// <summary>
            /// Example: two nested calls on one thread raise RefCount to 2; the first cleanup drops
            /// it to 1 and keeps the entry, and the second drops it to 0, unregisters its caches
            /// and removes it.
            /// </summary>
            internal void CreateSqlDatalayerForThisThread()
            {
                lock (mLock)
                {
                    SqlDatalayerEntry entry;
                    if (mSqlDatalayers.TryGetValue(ThreadInfo.GetCurrentThreadId(), out entry))
                    {
                        entry.RefCount++;
                        return;
                    }

                    entry = new SqlDatalayerEntry();
                    entry.RefCount++;
                    entry.SqlDatalayer = SqlDatalayer.InitializeForThread(
                        mDataConn, mRepServerOwnerCache);
                    mSqlDatalayers.Add(ThreadInfo.GetCurrentThreadId(), entry);
                }
            }

            internal void CleanSqlDatalayerForThisThread()
            {
                lock (mLock)
                {
                    SqlDatalayerEntry entry;
                    // A cleanup with no matching create throws, so the unsigned count is never
                    // decremented for a thread that has no entry.
                    if (!mSqlDatalayers.TryGetValue(ThreadInfo.GetCurrentThreadId(), out entry))
                    {
                        throw new Exception(
                            "Can't cleanup. No sqldatalayer for thread " +
                            ThreadInfo.GetCurrentThreadId());
                    }

                    entry.RefCount--;
                    if (entry.RefCount > 0)
                        return;

                    entry.SqlDatalayer.UnregisterCaches();
                    mSqlDatalayers.Remove(ThreadInfo.GetCurrentThreadId());
                }
            }

            /// <summary>
            /// Uses the DbConfig provider when built through InitializeForAzure, otherwise the
            /// connection config's provider.
            /// </summary>
            internal string GetBackendName()
            {
                if (mDbConfig != null)
                    return mDbConfig.ProviderName.ToString();

                return mConnectionConfig.GetProviderNameForTesting().ToString();
            }

            class SqlDatalayerEntry
            {
                internal SqlDatalayer SqlDatalayer;
                internal uint RefCount;
            }

            /// <summary>
            /// Keyed by ThreadInfo.GetCurrentThreadId(); create, get and cleanup access it under
            /// mLock.
            /// </summary>
            Dictionary<long, SqlDatalayerEntry> mSqlDatalayers =
                new Dictionary<long, SqlDatalayerEntry>();

            object mLock = new object();

            ConnectionConfig mConnectionConfig;

            DbConfig mDbConfig;
            DataConnection mDataConn;
            IRepServerOwnerCache mRepServerOwnerCache;
        }

        static FsDatalayer mFsDatalayer;

        static SqlDatalayer mSqlDatalayer;
        static SqlDatalayerAzure mSqlDatalayerAzure;

        /// <summary>
        /// Volatile so that a change made by the reloading thread is seen by other threads reading
        /// Fs() and Sql().
        /// </summary>
        static volatile bool mReloadingDatalayer = false;
    }
}

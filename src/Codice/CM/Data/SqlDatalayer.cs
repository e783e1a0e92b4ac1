/*
 * Builds and owns one database-backed data layer: a provider-specific connection plus the stores,
 * queries, caches, upgrade manager and SEID activator that sit on top of it, and hands them out
 * through getters. The static factories create a DataConnection, either from configuration through
 * BuildDataConnection or for Azure through BuildDataConnectionForAzure, and then run the private
 * Initialize. Initialize wires every component in dependency order into InitOnce slots, so each
 * slot is written exactly once and may not be read before it is written. The per-provider Build*
 * helpers pick the MySQL, SQL Server or SQL Server Azure implementation of each piece. The
 * remaining methods manage the shared caches, the recently used changesets and connection
 * shutdown, plus a few hooks meant for tests.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using static Codice.CM.Server.UserCreationControl;
using Codice.CM.Data.Security;
using Codice.CM.Data.TreeReader;
using Codice.CM.Data.TreeReader.Cache.Local;
using Codice.CM.Data.Sequence;
using Codice.CM.Data.Cloud;
using Codice.CM.Data.Replication;
using Codice.CM.Data.Upgrade;
using Codice.CM.Data.MySql;
using Codice.CM.Data.MySql.Upgrade;
using Codice.CM.Data.SqlServer;
using Codice.CM.Data.SqlServer.Upgrade;
using Codice.CM.Data.SqlServerAzure;
using Codice.CM.Data.SqlServerAzure.Upgrade;

using SEID = Codice.CM.Common.SEID;

namespace Codice.CM.Data
{
    /// <summary>
    /// Each instance holds its own component graph in InitOnce fields, but some pieces it registers
    /// are process-wide (the SqlSeidActivator in CacheManager and the per-organization caches
    /// released by UnregisterCaches), so instances are not fully isolated from each other.
    /// </summary>
    public class SqlDatalayer
    {
        /// <summary>
        /// Loads the default connection file and goes through BuildDataConnection, which only
        /// yields a connection for mysql and sqlserver. Azure connections are built with
        /// BuildDataConnectionForAzure and then passed to InitializeForThread.
        /// </summary>
        public static SqlDatalayer InitializeFromDefaultDbConf()
        {
            ConnectionConfig config = ConnectionConfig.InitializeFromDefaultFile();
            DataConnection dataConn = BuildDataConnection(config);

            SqlDatalayer result = new SqlDatalayer();
            result.Initialize(dataConn, null);
            return result;
        }

        /// <summary>
        /// Same path as InitializeFromDefaultDbConf but with a caller-supplied config; no
        /// rep-server owner cache is passed, so RepServerOwner receives null.
        /// </summary>
        public static SqlDatalayer Initialize(ConnectionConfig config)
        {
            DataConnection dataConn = BuildDataConnection(config);

            SqlDatalayer result = new SqlDatalayer();
            result.Initialize(dataConn, null);
            return result;
        }

        /// <summary>
        /// The only factory that accepts an existing connection and a rep-server owner cache. It is
        /// also the entry point for connections that BuildDataConnection does not create, such as
        /// Azure ones.
        /// </summary>
        public static SqlDatalayer InitializeForThread(
            DataConnection dataConn, IRepServerOwnerCache repServerOwnerCache)
        {
            SqlDatalayer result = new SqlDatalayer();
            result.Initialize(dataConn, repServerOwnerCache);
            return result;
        }

        /// <summary>
        /// Picks the creator that matches the provider and initializes it on the connection. The
        /// provider is expected to be mysql, sqlserver or sqlserverazure, because no other case
        /// assigns result before Initialize is called on it.
        /// </summary>
        static DatabaseCreator BuildDatabaseCreator(
            ProviderName provider,
            DataConnection conn,
            DataManager dataManager)
        {
            DatabaseCreator result = null;

            switch (provider)
            {
                case ProviderName.mysql:
                    result = new MySqlDatabaseCreator();
                    break;
                case ProviderName.sqlserver:
                    result = new SqlServerDatabaseCreator(dataManager);
                    break;
                case ProviderName.sqlserverazure:
                    result = new SqlServerAzureDatabaseCreator(dataManager);
                    break;
            }

            result.Initialize(conn);
            return result;
        }

        /// <summary>
        /// Returns an empty string when the configuration is acceptable for Team Edition, or when
        /// there is no file to check. Otherwise it returns a readable error message, so callers
        /// test the result for emptiness instead of catching an exception.
        /// </summary>
        public static string CheckTeamEditionConfiguration(string dbConfFilePath)
        {
            if (!File.Exists(dbConfFilePath))
                return string.Empty;

            DbConfig dbConfig = DbConfigStore.LoadFromFile(dbConfFilePath);

            // A configured BlobStorage section is rejected whatever the provider is, so this check
            // runs before the provider check.
            if (dbConfig.BlobStorage != null)
                return "Team Edition does not support the usage of file system " +
                    "BLOB Storage.";

            // Only the default provider value, sqlite, sqlserverce and mysql pass. For example, a
            // file naming sqlserver falls through and produces the message "...database backend:
            // [sqlserver]."
            if (dbConfig.ProviderName == default(ProviderName) ||
                dbConfig.ProviderName == ProviderName.sqlite ||
                dbConfig.ProviderName == ProviderName.sqlserverce ||
                dbConfig.ProviderName == ProviderName.mysql)
                return string.Empty;

            return string.Format("Team Edition does not support the specified " +
                "database backend: [{0}].",
                dbConfig.ProviderName.ToString());
        }

        /// <summary>
        /// Builds the Azure connection first and attaches a CloudSequencer afterwards, because the
        /// sequencer's CloudDbSequenceReader reads through that same connection. The sequencer
        /// therefore cannot exist before the connection does.
        /// </summary>
        public static DataConnection BuildDataConnectionForAzure(
            DbConfig dbConfig,
            ISqlServerAzureConnectionStringProvider azureConnStringProvider,
            ICloudSequenceStatus azureSequenceStatus,
            ISqlServerAzureAttachedVirtualDbUpdater azureAttachedVirtualDbUpdater)
        {
            ConnectionConfig connConfig = ConnectionConfig.InitializeFromDbConfig(dbConfig);

            DataConnection result = new SqlServerAzureDataConnection(
                connConfig, azureConnStringProvider, azureAttachedVirtualDbUpdater);

            CloudDbSequenceReader sequenceReader = new CloudDbSequenceReader(result);
            CloudSequencer sequencer = new CloudSequencer(sequenceReader, azureSequenceStatus);

            result.SetSequencer(sequencer);

            return result;
        }

        /// <summary>
        /// Returns null for oracle, sqlserverazure and any provider not listed. Callers that pass
        /// the result on to Initialize must therefore supply a mysql or sqlserver configuration.
        /// </summary>
        public static DataConnection BuildDataConnection(ConnectionConfig cfg)
        {
            DataConnection result = null;

            switch (cfg.ConfigParams.ProviderName)
            {
                case ProviderName.mysql:
                    result = new MySqlDataConnection(cfg);
                    break;
                case ProviderName.sqlserver:
                    result = new SqlServerDataConnection(cfg);
                    break;
                case ProviderName.oracle:
                    break;
                case ProviderName.sqlserverazure:
                    break;
            }

            // Connections built here get a LocalSequencer bound to themselves, unlike the
            // CloudSequencer used for Azure connections.
            if (result != null)
                result.SetSequencer(new LocalSequencer(result));

            return result;
        }

        /// <summary>
        /// Reports whether switching to newConfig would point at a different database set. Only
        /// four params are compared: provider, database prefix, database suffix and server DB path.
        /// For example, same provider and path with the prefix changed from "a_" to "b_" returns
        /// true, while differences in any other parameter return false. Needs Initialize to have
        /// run, since it reads mDataConn.
        /// </summary>
        public bool WillConnectionChange(ConnectionConfig newConfig)
        {
            ConnectionConfig.Params currentConfigParams =
                mDataConn.Value.Config.ConfigParams;

            ConnectionConfig.Params newConfigParams = newConfig.ConfigParams;

            return (currentConfigParams.ProviderName != newConfigParams.ProviderName) ||
                (currentConfigParams.GetDatabasePrefix() != newConfigParams.GetDatabasePrefix()) ||
                (currentConfigParams.GetDatabaseSuffix() != newConfigParams.GetDatabaseSuffix()) ||
                (currentConfigParams.GetServerDBPath() != newConfigParams.GetServerDBPath());
        }

        /// <summary>
        /// Runs once per instance, right after construction. The order is a strict dependency
        /// order: each component is built only after every slot it reads has been set, because
        /// reading an unset InitOnce slot fails its assertion.
        /// </summary>
        void Initialize(
            DataConnection dataConn,
            IRepServerOwnerCache repServerOwnerCache)
        {
            // Creates fresh, empty InitOnce slots so the assignments below are their first and
            // only writes.
            Init();

            mDataConn.Value = dataConn;

            mDataManager.Value = BuildDataManager(
                dataConn.Config.ConfigParams.ProviderName, mDataConn.Value);

            mDatabaseInfo.Value = new DatabaseInfo(mDataConn.Value);

            // The RepositoriesSeidCache slot keeps the creator object, which UnregisterCaches
            // needs later, while the SeidCache it produces is shared as a local by the query,
            // trigger reader, data store, writer, ACL store and owner components below.
            mRepositoriesSeidCacheCreator.Value = new RepositoriesSeidCache();
            SeidCache repositoriesSeidCache =
                mRepositoriesSeidCacheCreator.Value.GetCache();

            mRepositoriesAclCache.Value = new RepositoriesAclCache();
            mRepositoryAclCache.Value = new RepositoryAclCache();

            mRepositoryAclIdCache.Value = new RepositoryAclIdCache();

            // Wraps the optional cache passed to InitializeForThread; the same RepServerOwner
            // instance is shared by OwnerStore and OwnerQuery.
            RepServerOwner repServerOwner = new RepServerOwner(
                repServerOwnerCache);

            mRepositorySeidCache.Value = new RepositorySeidCache();
            mRepositorySecuredPathCache.Value = new RepositorySecuredPathCache();

            mRepositoryQuery.Value = new RepositoryQuery(
                mDataConn.Value, repositoriesSeidCache);

            // May return a process-wide activator from CacheManager rather than a new one, see
            // BuildSqlSeidActivator.
            mSqlSeidActivator.Value = BuildSqlSeidActivator(
                mDataConn.Value, mRepositoryQuery.Value);

            TriggerReader triggerReader = new TriggerReader(
                mDataConn.Value, repositoriesSeidCache);

            mDataQuery.Value = BuildSqlDataQuery(
                dataConn.Config.ConfigParams.ProviderName,
                mDataConn.Value,
                mDataManager.Value,
                mRepositoryQuery.Value,
                triggerReader,
                mRepositorySeidCache.Value);

            mSeidStore.Value = new SeidStore(
                mDataConn.Value,
                mRepositoryQuery.Value,
                mSqlSeidActivator.Value,
                mRepositorySeidCache.Value);

            mDataStore.Value = BuildSqlDataStore(
                dataConn.Config.ConfigParams.ProviderName,
                mDataConn.Value,
                mDataManager.Value,
                mRepositoryQuery.Value,
                mDataQuery.Value,
                mSeidStore.Value,
                repositoriesSeidCache,
                mRepositorySeidCache.Value,
                mRepositoryAclIdCache.Value);

            // The upgrade manager needs the data store, and the data store needs the SEID store.
            // For that reason the upgrade manager is injected into the connection and the SEID
            // store through setters once it exists, instead of through their constructors.
            mUpgradeManager.Value = BuildUpgradeManager(
                dataConn.Config.ConfigParams.ProviderName,
                mDataConn.Value,
                mDataManager.Value,
                mRepositoryQuery.Value,
                mDatabaseInfo.Value,
                mDataQuery.Value,
                mDataStore.Value);

            mDataConn.Value.SetUpgradeManager(mUpgradeManager.Value);
            mSeidStore.Value.SetUpgradeManager(mUpgradeManager.Value);

            mSecuredPathStore.Value = new SecuredPathStore(
                mDataConn.Value,
                mDataStore.Value,
                mSeidStore.Value,
                mRepositorySecuredPathCache.Value);

            // The repository writer has no slot of its own; it lives only inside RepositoryStore.
            RepositoryWriter repositoryWriter = new RepositoryWriter(
                mDataConn.Value,
                mDataQuery.Value,
                mSqlSeidActivator.Value,
                mSeidStore.Value,
                repositoriesSeidCache);

            mAclQuery.Value = BuildAclQuery(
                dataConn.Config.ConfigParams.ProviderName,
                mDataConn.Value,
                mRepositoryQuery.Value,
                mRepositorySeidCache.Value,
                mRepositoriesAclCache.Value,
                mRepositoryAclCache.Value,
                mRepositoryAclIdCache.Value);

            // The database creator is built here on the spot and is owned by RepositoryStore;
            // BuildDatabaseCreatorForTesting creates a separate one when needed.
            mRepositoryStore.Value = new RepositoryStore(
                BuildDatabaseCreator(
                    dataConn.Config.ConfigParams.ProviderName,
                    mDataConn.Value,
                    mDataManager.Value),
                mDataConn.Value,
                mRepositoryQuery.Value,
                mDataQuery.Value,
                mDataStore.Value,
                mSqlSeidActivator.Value,
                mSeidStore.Value,
                repositoryWriter,
                mAclQuery.Value);

            // Closes a cycle: SeidStore was created before RepositoryStore, which itself depends
            // on SeidStore, so the link back is set afterwards.
            mSeidStore.Value.SetDatabaseControl(mRepositoryStore.Value);

            mSeidQuery.Value = new SeidQuery(
                mDataConn.Value,
                mRepositoryQuery.Value,
                mRepositoryStore.Value,
                mUpgradeManager.Value,
                mRepositorySeidCache.Value);

            // Same pattern as above: SeidQuery depends on SeidStore through RepositoryStore, so
            // SeidStore only learns about it once it has been built.
            mSeidStore.Value.SetSeidQuery(mSeidQuery.Value);

            mAclStore.Value = new AclStore(
                mDataConn.Value,
                mRepositoryQuery.Value,
                mDataQuery.Value,
                mSeidStore.Value,
                repositoriesSeidCache,
                mRepositoriesAclCache.Value,
                mRepositoryAclCache.Value,
                mRepositoryAclIdCache.Value);

            mOwnerStore.Value = new OwnerStore(
                mDataConn.Value,
                mSeidStore.Value,
                repositoriesSeidCache,
                repServerOwner);

            // Takes the whole ConnectionConfig rather than just the provider, because the SQL
            // Server and default readers are constructed with it.
            mBlobQuery.Value = BuildBlobQuery(dataConn.Config, mDataConn.Value,
                mRepositoryQuery.Value, mDataQuery.Value);

            mOwnerQuery.Value = new OwnerQuery(
                mDataConn.Value,
                repositoriesSeidCache,
                mRepositorySeidCache.Value,
                repServerOwner);

            mSecuredPathQuery.Value = new SecuredPathQuery(
                mDataConn.Value,
                mRepositorySeidCache.Value,
                mRepositorySecuredPathCache.Value);

            mDataIntegrity.Value = new DataIntegrity(mDataConn.Value);
        }

        /// <summary>
        /// Returns the same SqlDataStore instance that GetBlockStore returns, seen through a
        /// different interface.
        /// </summary>
        public IDataStore GetDataStore()
        {
            return mDataStore.Value;
        }
        public IBlockDataStore GetBlockStore()
        {
            return mDataStore.Value;
        }
        /// <summary>
        /// Delegates to the data store, so the blob store is whatever the provider-specific
        /// SqlDataStore exposes, not a separate slot.
        /// </summary>
        public IBlobStore GetBlobStore()
        {
            return mDataStore.Value.GetBlobStore();
        }
        public IAclStore GetAclStore()
        {
            return mAclStore.Value;
        }
        public IOwnerStore GetOwnerStore()
        {
            return mOwnerStore.Value;
        }
        public ISeidStore GetSeidStore()
        {
            return mSeidStore.Value;
        }
        public ISecuredPathStore GetSecuredPathStore()
        {
            return mSecuredPathStore.Value;
        }
        public IRepositoryStore GetRepositoryStore()
        {
            return mRepositoryStore.Value;
        }
        public IRepositoryQuery GetRepositoryQuery()
        {
            return mRepositoryQuery.Value;
        }
        public IDataQuery GetDataQuery()
        {
            return mDataQuery.Value;
        }
        public IBlobQuery GetBlobQuery()
        {
            return mBlobQuery.Value;
        }
        public IAclQuery GetAclQuery()
        {
            return mAclQuery.Value;
        }
        public IOwnerQuery GetOwnerQuery()
        {
            return mOwnerQuery.Value;
        }
        public ISeidQuery GetSeidQuery()
        {
            return mSeidQuery.Value;
        }
        /// <summary>
        /// Unlike the slot getters, this builds a new reader and query on every call; only the
        /// connection, data query and repository SEID cache are shared.
        /// </summary>
        public IReplicatorQuery GetReplicatorQuery()
        {
            SqlReplicatorReader replicatorReader = BuildReplicatorReader(
                mDataConn.Value, mDataQuery.Value);

            return new SqlReplicatorQuery(replicatorReader,
                mRepositorySeidCache.Value, mDataQuery.Value);
        }
        /// <summary>
        /// Builds a new cloner query on every call, on top of the same provider-specific replicator
        /// reader used by GetReplicatorQuery.
        /// </summary>
        public IClonerQuery GetClonerQuery()
        {
            SqlReplicatorReader replicatorReader = BuildReplicatorReader(
                mDataConn.Value, mDataQuery.Value);

            return new SqlClonerQuery(replicatorReader,
                mRepositorySeidCache.Value, mDataQuery.Value);
        }
        /// <summary>
        /// Also creates a new replicator per call.
        /// </summary>
        public IBackendTreesFetcher GetChangesetTreeReplicator()
        {
            return new ChangesetTreeReplicator(
                mDataConn.Value, mDataQuery.Value, mRepositorySeidCache.Value);
        }
        public ISecuredPathQuery GetSecuredPathQuery()
        {
            return mSecuredPathQuery.Value;
        }
        public IDataIntegrity GetDataIntegrity()
        {
            return mDataIntegrity.Value;
        }
        public IDatabaseInfo GetDatabaseInfo()
        {
            return mDatabaseInfo.Value;
        }
        public IDataManager GetDataManager()
        {
            return mDataManager.Value;
        }

        public IUpgradeManager GetUpgradeManager()
        {
            return mUpgradeManager.Value;
        }

        public ISeidActivator GetSeidActivator()
        {
            return mSqlSeidActivator.Value;
        }

        /// <summary>
        /// Query the database to obtain the last used changesets. The server needs them to know
        /// which branches are being worked on.
        /// </summary>
        public void PreloadRecentlyUsedChangesets()
        {
            // The slot doubles as a once-only flag: the first call creates the storer and loads
            // from the data query, and later calls do nothing.
            if (mLastUsedCsetStorer.IsNotInitialized())
            {
                mLastUsedCsetStorer.Value = new LastUsedCsetStorer(mDataConn.Value.Config);
                mLastUsedCsetStorer.Value.Load(mDataQuery.Value);
            }
        }

        /// <summary>
        /// Save the used changesets to a temp file so that we don't have to do it next time we
        /// start the server.
        /// </summary>
        public void SaveRecentlyUsedChangesets()
        {
            // LastUsedCsetStorer is only initialized if PreloadRecentlyUsedChangesets()
            // was executed first.
            if (mLastUsedCsetStorer.IsNotInitialized())
                return;

            // Persists whatever the storer loaded or collected since PreloadRecentlyUsedChangesets
            // ran.
            mLastUsedCsetStorer.Value.Save();
        }

        public void CheckCommentLimit(string comment)
        {
            // The limit comes from the connection's config, so it follows whatever
            // SetServerParameters or the original configuration set.
            CommentLengthChecker.CheckCommentLimit(mDataConn.Value.Config, comment);
        }

        public int GetCommentLimit()
        {
            return mDataConn.Value.Config.ConfigParams.GetCommentLimit();
        }

        /// <summary>
        /// Returns a new resolver per call, scoped to one repository and sharing the layer's
        /// connection and repository SEID cache.
        /// </summary>
        public ICloudSeidResolver CreateSeidIdResolver(RepId repId)
        {
            return new CloudSeidResolver(repId, mDataConn.Value,
                mRepositorySeidCache.Value);
        }

        /// <summary>
        /// Changes the config params of the live connection in place rather than building a new
        /// connection, so any later reader of those params, including WillConnectionChange and the
        /// comment limit, sees the updated values.
        /// </summary>
        public void SetServerParameters(string path, string prefix, string suffix)
        {
            mDataConn.Value.Config.ConfigParams.InitializePath(path, prefix, suffix);
        }

        /// <summary>
        /// Passes repId and s through unchanged, together with this layer's connection and SEID
        /// store.
        /// </summary>
        public void TakeRepositorySequenceSnapshot(RepId repId, string s)
        {
            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                repId, s, mDataConn.Value, mSeidStore.Value);
        }

        public void ValidateOrganizationTreeCaches(TextWriter writer)
        {
            // No caches in cloud
            if (ServerConf.Get().IsCloud1())
                return;

            // Validation runs against the current connection and writes its report to the given
            // writer.
            TreeCacheValidator treeCacheValidator = new TreeCacheValidator(
                GetDataConnection(), writer);

            treeCacheValidator.ValidateCaches();
        }

        /// <summary>
        /// In cloud mode this returns an empty list for the same reason
        /// ValidateOrganizationTreeCaches returns early. Otherwise it returns the caches registered
        /// in CacheManager within the tree cache range.
        /// </summary>
        public List<IBaseCache> GetTreeCaches()
        {
            if (ServerConf.Get().IsCloud1())
                return new List<IBaseCache>(0);

            return CacheManager.GetCaches(TreeLocalCache.TreeCacheRange);
        }

        public char GetModuleSeparatorForTesting()
        {
            return mDataConn.Value.ModuleSeparator;
        }

        public void CleanRepServerOwnerCacheForTesting()
        {
            mOwnerStore.Value.CleanRepServerOwnerCacheForTesting();
        }

        /// <summary>
        /// Always creates the SEID as Active with Active.Force, using the SeidCache from the
        /// creator slot.
        /// </summary>
        public long CreateSeidOnRepositoriesForTesting(SEID seid, bool bIsActive)
        {
            return mSeidStore.Value.CreateRepositoriesSeid(
                seid,
                SeidStatus.Active,
                Active.Force,
                mRepositoriesSeidCacheCreator.Value.GetCache());
        }

        public DataConnection GetDataConnection()
        {
            return mDataConn.Value;
        }

        /// <summary>
        /// Builds a new creator with the same arguments Initialize uses, independent of the one
        /// owned by RepositoryStore.
        /// </summary>
        public DatabaseCreator BuildDatabaseCreatorForTesting()
        {
            return BuildDatabaseCreator(
                mDataConn.Value.Config.ConfigParams.ProviderName,
                mDataConn.Value,
                mDataManager.Value);
        }

        /// <summary>
        /// Swaps in a new LocalSequencer; Azure connections are refused because they use a
        /// CloudSequencer built in BuildDataConnectionForAzure, which this method cannot rebuild.
        /// </summary>
        public void ResetSequencerForTesting()
        {
            if (mDataConn.Value.Config.ConfigParams.ProviderName == ProviderName.sqlserverazure)
                throw new NotSupportedException("Azure sequencer resert is not supported.");

            mDataConn.Value.SetSequencer(new LocalSequencer(mDataConn.Value));
        }

        /// <summary>
        /// Closes the connections before unregistering the caches. The InitOnce slots stay set, so
        /// this instance cannot be initialized again afterwards.
        /// </summary>
        public void CloseAllConnections()
        {
            Codice.LogWrapper.LogManager.GetLogger("SqlDatalayer").Info(
                    "Closing all connections and cleaning caches");
            mDataConn.Value.CloseAllConnections();

            UnregisterCaches();
        }

        /// <summary>
        /// The five repository-level caches are unregistered for all organizations. The
        /// repositories ACL cache is cleared instead, since it is handled through ClearAll.
        /// </summary>
        public void UnregisterCaches()
        {
            mRepositoriesSeidCacheCreator.Value.UnregisterForAllOrganizations();
            mRepositoryAclCache.Value.UnregisterForAllOrganizations();
            mRepositoryAclIdCache.Value.UnregisterForAllOrganizations();
            mRepositorySeidCache.Value.UnregisterForAllOrganizations();
            mRepositorySecuredPathCache.Value.UnregisterForAllOrganizations();

            mRepositoriesAclCache.Value.ClearAll();
        }

        /// <summary>
        /// Replaces every slot with a new, empty InitOnce whose name is used in the assertion
        /// messages. Calling it again would discard all components built so far.
        /// </summary>
        void Init()
        {
            mDataConn = new InitOnce<DataConnection>("mDataConn");
            mDataStore = new InitOnce<SqlDataStore>("mDataStore");
            mAclStore = new InitOnce<AclStore>("mAclStore");
            mOwnerStore = new InitOnce<OwnerStore>("mOwnerStore");
            mSeidStore = new InitOnce<SeidStore>("mSeidStore");
            mSecuredPathStore = new InitOnce<SecuredPathStore>("mSecuredPathStore");
            mRepositoryStore = new InitOnce<RepositoryStore>("mRepositoryStore");
            mRepositoryQuery = new InitOnce<RepositoryQuery>("mRepositoryQuery");
            mDataQuery = new InitOnce<SqlDataQuery>("mDataQuery");
            mBlobQuery = new InitOnce<IBlobQuery>("mBlobQuery");
            mAclQuery = new InitOnce<IAclQuery>("mAclQuery");
            mOwnerQuery = new InitOnce<IOwnerQuery>("mOwnerQuery");
            mSeidQuery = new InitOnce<SeidQuery>("mSeidQuery");
            mSecuredPathQuery = new InitOnce<SecuredPathQuery>("mSecuredPathQuery");
            mDataIntegrity = new InitOnce<DataIntegrity>("mDataIntegrity");
            mDatabaseInfo = new InitOnce<DatabaseInfo>("mDatabaseInfo");
            mDataManager = new InitOnce<DataManager>("mDataManager");
            mUpgradeManager = new InitOnce<IUpgradeManager>("mUpgradeManager");
            mSqlSeidActivator = new InitOnce<ISqlSeidActivator>("mSqlSeidActivator");
            mLastUsedCsetStorer = new InitOnce<LastUsedCsetStorer>("mLastUsedCsetStorer");
            mRepositoriesSeidCacheCreator = new InitOnce<RepositoriesSeidCache>(
                "mRepositoriesSeidCacheCreator");
            mRepositoriesAclCache = new InitOnce<RepositoriesAclCache>(
                "mRepositoriesAclCache");
            mRepositoryAclCache = new InitOnce<RepositoryAclCache>(
                "mRepositoryAclCache");
            mRepositoryAclIdCache = new InitOnce<RepositoryAclIdCache>(
                "mRepositoryAclIdCache");
            mRepositorySeidCache = new InitOnce<RepositorySeidCache>(
                "mRepositorySeidCache");
            mRepositorySecuredPathCache = new InitOnce<RepositorySecuredPathCache>(
                "mRepositorySecuredPathCache");
        }

        /// <summary>
        /// Chooses the store class by provider and then initializes it with the shared components.
        /// The provider must be one of the three handled here, because Initialize is called on the
        /// result without a null check.
        /// </summary>
        static SqlDataStore BuildSqlDataStore(
            ProviderName provider,
            DataConnection conn,
            IDataManager dataManager,
            IRepositoryQuery repoQuery,
            SqlDataQuery dataQuery,
            SeidStore seidStore,
            SeidCache repositoriesSeidCache,
            RepositorySeidCache repositorySeidCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            SqlDataStore result = null;

            switch (provider)
            {
                case ProviderName.mysql:
                    result = new MySqlDataStore();
                    break;
                case ProviderName.sqlserver:
                    result = new SqlServerDataStore();
                    break;
                case ProviderName.sqlserverazure:
                    result = new SqlServerAzureDataStore();
                    break;
            }

            result.Initialize(conn, dataManager, repoQuery, dataQuery, seidStore,
                repositoriesSeidCache, repositorySeidCache, repositoryAclIdCache);
            return result;
        }

        /// <summary>
        /// Same provider switch as the other builders. The manager is initialized with the
        /// connection before Initialize in SqlDatalayer passes it on.
        /// </summary>
        static DataManager BuildDataManager(
            ProviderName provider, DataConnection conn)
        {
            DataManager result = null;

            switch (provider)
            {
                case ProviderName.mysql:
                    result = new MySqlDataManager();
                    break;
                case ProviderName.sqlserver:
                    result = new SqlServerDataManager();
                    break;
                case ProviderName.sqlserverazure:
                    result = new SqlServerAzureDataManager();
                    break;
            }

            result.Initialize(conn);
            return result;
        }

        /// <summary>
        /// Decides by the connection's own Provider property rather than by a passed provider. Both
        /// SQL Server flavours get SqlServerReplicatorReader, and every other provider gets the
        /// base reader; the dataQuery argument is not used in this method.
        /// </summary>
        static SqlReplicatorReader BuildReplicatorReader(
            DataConnection conn,
            SqlDataQuery dataQuery)
        {
            if (conn.Provider == ProviderName.sqlserver ||
                conn.Provider == ProviderName.sqlserverazure)
                return new SqlServerReplicatorReader(conn);

            return new SqlReplicatorReader(conn);
        }

        /// <summary>
        /// Builds the provider's upgrade manager. It receives the data store, which is why it is
        /// built after mDataStore and then pushed back into the connection and SEID store.
        /// </summary>
        static IUpgradeManager BuildUpgradeManager(
            ProviderName provider,
            DataConnection dataConn,
            IDataManager dataManager,
            IRepositoryQuery repoQuery,
            IDatabaseInfo databaseInfo,
            SqlDataQuery dataQuery,
            SqlDataStore dataStore)
        {
            BaseUpgradeManager result = null;

            switch (provider)
            {
                case ProviderName.mysql:
                    result = new MySqlUpgradeManager();
                    break;
                case ProviderName.sqlserver:
                    result = new SqlServerUpgradeManager();
                    break;
                case ProviderName.sqlserverazure:
                    result = new SqlServerAzureUpgradeManager();
                    break;
            }

            result.Initialize(dataConn, dataManager, repoQuery,
                databaseInfo, dataQuery, dataStore);
            return result;
        }

        /// <summary>
        /// Only the SQL Server variants receive the data manager and repository query;
        /// MySqlDataQuery is built from the connection, trigger reader and SEID cache alone. Any
        /// other provider returns null.
        /// </summary>
        static SqlDataQuery BuildSqlDataQuery(
            ProviderName provider,
            DataConnection conn,
            DataManager dataManager,
            IRepositoryQuery repoQuery,
            TriggerReader triggerReader,
            RepositorySeidCache repositorySeidCache)
        {
            SqlDataQuery result = null;

            switch (provider)
            {
                case ProviderName.mysql:
                    result = new MySqlDataQuery(
                        conn, triggerReader, repositorySeidCache);
                    break;
                case ProviderName.sqlserver:
                    result = new SqlServerDataQuery(
                        conn, dataManager, repoQuery, triggerReader, repositorySeidCache);
                    break;
                case ProviderName.sqlserverazure:
                    result = new SqlServerAzureDataQuery(
                        conn, dataManager, repoQuery, triggerReader, repositorySeidCache);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Unlike the other builders, this switch has a default case: mysql and every other
        /// provider get ObjectDataReader. The Azure reader is built without arguments.
        /// </summary>
        static IBlobQuery BuildBlobQuery(
            ConnectionConfig config,
            DataConnection dataConn,
            IRepositoryQuery repoQuery,
            SqlDataQuery dataQuery)
        {
            IBlobQuery result = null;

            switch (config.ConfigParams.ProviderName)
            {
                case ProviderName.sqlserver:
                    result = new SqlServerObjectDataReader(config, dataConn,
                        repoQuery, dataQuery);
                    break;
                case ProviderName.sqlserverazure:
                    result = new SqlServerAzureObjectDataReader();
                    break;
                default:
                    result = new ObjectDataReader(config, dataConn);
                    break;
            }

            return result;
        }

        /// <summary>
        /// The if/else means every provider gets an ACL query: the SQL Server subclass for both SQL
        /// Server flavours, and the base AclQuery otherwise.
        /// </summary>
        static IAclQuery BuildAclQuery(
            ProviderName provider,
            DataConnection dataConn,
            RepositoryQuery repoQuery,
            RepositorySeidCache repositorySeidCache,
            RepositoriesAclCache repositoriesAclCache,
            RepositoryAclCache repoAclCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            AclQuery result = null;

            if (provider == ProviderName.sqlserver ||
                provider == ProviderName.sqlserverazure)
            {
                result = new SqlServerAclQuery(dataConn, repoQuery,
                    repositorySeidCache, repositoriesAclCache, repoAclCache,
                    repositoryAclIdCache);
            }
            else
            {
                result = new AclQuery(dataConn, repoQuery,
                    repositorySeidCache, repositoriesAclCache, repoAclCache,
                    repositoryAclIdCache);
            }

            return result;
        }

        static ISqlSeidActivator BuildSqlSeidActivator(
            DataConnection dataConn,
            IRepositoryQuery repositoryQuery)
        {
            //Azure does not require active seid
            if (ServerConf.Get().IsCloud1())
                return new AzureSeidActivator();

            // Outside cloud mode the activator is shared through CacheManager under CACHE_ID, so
            // every SqlDatalayer in the process reuses the first one registered, including its
            // connection and repository query.
            SqlSeidActivator obj = (SqlSeidActivator)CacheManager.Get(SqlSeidActivator.CACHE_ID);

            if (obj == null)
            {
                obj = new SqlSeidActivator(dataConn, repositoryQuery);
                // Keeps the instance returned by CacheManager.Add rather than the local one just
                // built.
                obj = (SqlSeidActivator)CacheManager.Add(SqlSeidActivator.CACHE_ID, obj);
            }

            return obj;
        }

        /// <summary>
        /// A write-once holder: writing a non-null slot and reading an empty one both go through
        /// CmAssert, with the slot name in the message to point at the initialization order in
        /// Initialize.
        /// </summary>
        class InitOnce<T>
        {
            internal InitOnce(string name)
            {
                mObjectName = name;
            }

            public T Value {
                set {
                    // Rejects a second assignment, which catches code in Initialize that builds
                    // the same component twice.
                    Codice.CM.Common.CmAssert.AssertIsNull(
                        mValue,
                        mObjectName + " was already initialized! " +
                        "So check the initialization code!");

                    mValue = value;
                }
                get {
                    // Rejects reads before assignment. An ordering mistake in Initialize therefore
                    // surfaces at the read that comes too early, instead of as a null passed
                    // further down.
                    CmAssert.AssertIsNotNull(
                        mValue,
                        mObjectName + " can't be used because it wasn't initialized. " +
                        "Check the SqlDatalayer.Initialize code :-)");

                    return mValue;
                }
            }

            private T mValue;
            private string mObjectName;

            /// <summary>
            /// Lets callers test for emptiness without tripping the getter's assertion;
            /// PreloadRecentlyUsedChangesets and SaveRecentlyUsedChangesets depend on it.
            /// </summary>
            internal bool IsNotInitialized()
            {
                return mValue == null;
            }
        }

        /// <summary>
        /// All slots start unset until Init runs. Apart from mLastUsedCsetStorer, which is filled
        /// lazily by PreloadRecentlyUsedChangesets, every slot is set during Initialize.
        /// </summary>
        InitOnce<DataConnection> mDataConn;
        InitOnce<SqlDataStore> mDataStore;
        InitOnce<AclStore> mAclStore;
        InitOnce<OwnerStore> mOwnerStore;
        InitOnce<SeidStore> mSeidStore;
        InitOnce<SecuredPathStore> mSecuredPathStore;
        InitOnce<RepositoryStore> mRepositoryStore;
        InitOnce<RepositoryQuery> mRepositoryQuery;
        InitOnce<SqlDataQuery> mDataQuery;
        InitOnce<IBlobQuery> mBlobQuery;
        InitOnce<IAclQuery> mAclQuery;
        InitOnce<IOwnerQuery> mOwnerQuery;
        InitOnce<SeidQuery> mSeidQuery;
        InitOnce<SecuredPathQuery> mSecuredPathQuery;
        InitOnce<DataIntegrity> mDataIntegrity;
        InitOnce<DatabaseInfo> mDatabaseInfo;
        InitOnce<DataManager> mDataManager;
        InitOnce<IUpgradeManager> mUpgradeManager;
        InitOnce<ISqlSeidActivator> mSqlSeidActivator;
        InitOnce<LastUsedCsetStorer> mLastUsedCsetStorer;
        InitOnce<RepositoriesSeidCache> mRepositoriesSeidCacheCreator;
        InitOnce<RepositoriesAclCache> mRepositoriesAclCache;
        InitOnce<RepositoryAclCache> mRepositoryAclCache;
        InitOnce<RepositorySecuredPathCache> mRepositorySecuredPathCache;
        InitOnce<RepositoryAclIdCache> mRepositoryAclIdCache;
        InitOnce<RepositorySeidCache> mRepositorySeidCache;
    }
}

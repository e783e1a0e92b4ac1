/*
 * Holds the database-layer settings in a nested Params object. Params is filled either by loading
 * a DbConfig file (the server's default one or a given path) or from a DbConfig already in memory.
 * It starts from built-in defaults, and InitializeFromDbConf overwrites them, while several
 * optional string settings keep their current value when the config leaves them null or empty.
 * Internal code reads the values through ConfigParams, and the ForTesting members read or override
 * single values after construction.
 */
using Codice.LogWrapper;
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

namespace Codice.CM.Data
{
    public class ConnectionConfig
    {
        internal Params ConfigParams
        {
            get
            {
                return mParams;
            }
        }

        /// <summary>
        /// Loads from the path ServerConf reports; a missing or unreadable file raises no error
        /// here and leaves Params with its defaults.
        /// </summary>
        public static ConnectionConfig InitializeFromDefaultFile()
        {
            string defaultConfigFile = ServerConf.Get().GetDbConfFilePath();
            return new ConnectionConfig(defaultConfigFile);
        }

        public static ConnectionConfig FromFileForTesting(string file)
        {
            return new ConnectionConfig(file);
        }

        /// <summary>
        /// Uses the parameterless constructor, so no file is read and the given DbConfig is the
        /// only input.
        /// </summary>
        public static ConnectionConfig InitializeFromDbConfig(DbConfig config)
        {
            ConnectionConfig result = new ConnectionConfig();

            result.mParams.InitializeFromDbConf(config);

            return result;
        }

        /// <summary>
        /// InitializePath also overwrites prefix and suffix with empty strings and marks the path
        /// as set, so a DbConfig applied afterwards can no longer replace this path.
        /// </summary>
        public void SetServerDbPath(string path)
        {
            mParams.InitializePath(path, string.Empty, string.Empty);
        }

        /// <summary>
        /// The ForTesting members write or read single Params values directly; a setter called
        /// after a config was applied replaces that config's value.
        /// </summary>
        public void SetMaxCachedTreesForTesting(int maxCachedTrees)
        {
            mParams.SetMaxCachedTrees(maxCachedTrees);
        }

        public void ConfigureBlobStorageForDatalayerTesting(
            FSBlobStorage blobStorage)
        {
            mParams.ConfigureBlobStorageForDatalayerTesting(blobStorage);
        }

        public void SetSizeLimitToRetrieveAllChangesetsGuidsForTesting(
            int size)
        {
            mParams.SetSizeLimitToRetriveAllChangesetsGuidsForTestingPurposes(
                size);
        }

        public int GetSizeLimitToRetrieveAllChangesetsGuidsForTesting()
        {
            return mParams.GetSizeLimitToRetrieveAllChangesetsGuids();
        }

        public void SetLastUsedCsetsForTesting(string lastUsedCsets)
        {
            mParams.SetLastUsedCsets(lastUsedCsets);
        }

        public string GetConnectionStringForTesting()
        {
            return mParams.GetConnectionString();
        }

        public ProviderName GetProviderNameForTesting()
        {
            return mParams.ProviderName;
        }

        public string GetServerDbPathForTesting()
        {
            return mParams.GetServerDBPath();
        }

        public int GetMaxCachedTreesForTesting()
        {
            return mParams.GetMaxCachedTrees();
        }

        public string GetLastUsedCsetsForTesting()
        {
            return mParams.GetLastUsedCsets();
        }

        public FSBlobStorage GetBlobStorageSettingsForTesting()
        {
            return mParams.GetBlobStorageSettings();
        }

        public int GetLimitToProcessInBlockForTesting()
        {
            return mParams.GetLimitToProcessInBlock();
        }

        public void SetLimitToProcessInBlockForTesting(int limit)
        {
            mParams.SetLimitToProcessInBlock(limit);
        }

        public int GetInClauseLimitForTesting()
        {
            return mParams.GetInClauseLimit();
        }

        public void SetInClauseLimitForTesting(int limit)
        {
            mParams.SetInClauseLimitForTesting(limit);
        }

        public int GetMultiFieldTmpTableMinSizeForTesting()
        {
            return mParams.GetMultiFieldTmpTableMinSize();
        }

        public void SetMultiFieldTmpTableMinSizeForTesting(int limit)
        {
            mParams.SetMultiFieldTmpTableMinSizeForTesting(limit);
        }

        /// <summary>
        /// The bool from SetupFromFile is dropped, so a failed load yields an object that carries
        /// only default values.
        /// </summary>
        ConnectionConfig(string configFilePath)
        {
            mDbConfFilePath = configFilePath;
            SetupFromFile(mDbConfFilePath);
        }

        ConnectionConfig()
        {
        }

        string mDbConfFilePath;
        Params mParams = new Params();

        /// <summary>
        /// Returns false without logging when the file is absent. It returns false with an error
        /// log when loading or applying the config throws, in which case InitializeFromDbConf may
        /// already have stored some values before the throw.
        /// </summary>
        bool SetupFromFile(string dbConfFile)
        {
            if (!File.Exists(dbConfFile))
                return false;

            try
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);

                mParams.InitializeFromDbConf(config);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error reading config file {0}. [{1}]",
                    dbConfFile, ex.Message);
                return false;
            }
        }

        static readonly ILog mLog =
            LogManager.GetLogger(typeof(ConnectionConfig));

        /// <summary>
        /// A mutable store of settings whose defaults come from the field initializers; each getter
        /// returns its field as is, except GetServerDBPath.
        /// </summary>
        internal class Params
        {
            internal string GetConnectionString()
            {
                return mConnectionString;
            }

            internal string GetAdminConnectionString()
            {
                return mAdminConnectionString;
            }

            internal string GetDatabaseCreationCommands()
            {
                return mDatabaseCreationCommands;
            }

            internal int GetCommantTimeout()
            {
                return mCommandTimeout;
            }

            internal string GetIsolationLevel()
            {
                return mIsolationLevel;
            }

            internal string GetDatabasePrefix()
            {
                return mDatabasePrefix;
            }

            internal string GetDatabaseSuffix()
            {
                return mDatabaseSuffix;
            }

            internal string GetDatabaseCollation()
            {
                return mDatabaseCollation;
            }

            internal string GetColumnCollation()
            {
                return mColumnCollation;
            }

            /// <summary>
            /// An empty path is replaced by ServerPath.Get() and stored, so later calls return the
            /// cached value; a path reset to empty through InitializePath falls back the same way.
            /// </summary>
            internal string GetServerDBPath()
            {
                if (mServerDbPath == "")
                    mServerDbPath = ServerPath.Get();

                return mServerDbPath;
            }

            /// <summary>
            /// True only after InitializePath has run; InitializeFromDbConf then keeps that path
            /// instead of the config's DatabasePath.
            /// </summary>
            internal bool IsServerDBPathInitialized()
            {
                return mbServerDbPathInitialized;
            }

            internal FSBlobStorage GetBlobStorageSettings()
            {
                return mBlobStorage;
            }

            internal int GetMaxCachedTrees()
            {
                return mMaxCachedTrees;
            }

            internal int GetLastUsedCsetsLoad()
            {
                return mLastUsedCsetsLoad;
            }

            internal long GetLimitToFullTreeRevisionsLoad()
            {
                return mFullTreeRevisionsLoad;
            }

            internal void SetInClauseLimitForTesting(int limit)
            {
                mInClauseLimit = limit;
            }

            internal int GetInClauseLimit()
            {
                return mInClauseLimit;
            }

            internal int GetBulkInsertMinSize()
            {
                return mBulkInsertMinSize;
            }

            internal int GetMultiFieldTmpTableMinSize()
            {
                return mMultiFieldTmpTableMinSize;
            }

            internal void SetMultiFieldTmpTableMinSizeForTesting(int limit)
            {
                mMultiFieldTmpTableMinSize = limit;
            }

            internal string GetLastUsedCsets()
            {
                return mLastUsedCsets;
            }

            internal int GetSizeLimitToRetrieveAllChangesetsGuids()
            {
                return mSizeLimitToRetrieveAllCsGuids;
            }

            internal int GetLimitToProcessInBlock()
            {
                return mLimitToProcessInBlock;
            }

            internal void SetLimitToProcessInBlock(int limit)
            {
                mLimitToProcessInBlock = limit;
            }

            internal ProviderName ProviderName
            {
                get
                {
                    return mProviderName;
                }
            }

            internal bool AreMySqlTmpTablesOnMemory
            {
                get
                {
                    return mbAreMySqlTmpTablesOnMemory;
                }
            }

            internal int GetCommentLimit()
            {
                return mCommentLimit;
            }

            internal int GetTableLockMinSize()
            {
                return mBulkLockTableMinSize;
            }

            internal int GetMultiRowInsertMaxSize()
            {
                return mMultiRowInsertMaxSize;
            }

            internal void InitializeFromDbConf(DbConfig cfg)
            {
                // Blob storage and the numeric settings are copied unconditionally, so a DbConfig
                // replaces these defaults even when its values are zero.
                mBlobStorage = cfg.BlobStorage;

                mMaxCachedTrees = cfg.MaxCachedTrees;
                mFullTreeRevisionsLoad = cfg.FullTreeRevisionsLoad;
                mInClauseLimit = cfg.InClauseLimit;
                mCommandTimeout = cfg.CommandTimeout;
                mCommentLimit = cfg.CommentLimit;
                mBulkInsertMinSize = cfg.BulkInsertMinSize;
                mBulkLockTableMinSize = cfg.BulkLockTableMinSize;
                mMultiFieldTmpTableMinSize = cfg.MultiFieldTmpTableMinSize;
                mMultiRowInsertMaxSize = cfg.MultiRowInsertMaxSize;

                // A value of -1 means not set, and the load is then derived from the cached-trees
                // value just assigned, using integer division: 50 trees give 12.
                if (cfg.LastUsedCsetsLoad != -1)
                    mLastUsedCsetsLoad = cfg.LastUsedCsetsLoad;
                else
                    mLastUsedCsetsLoad = mMaxCachedTrees / 4;

                mProviderName = cfg.ProviderName;

                // A null or empty connection string keeps the previous one, which starts empty.
                // Otherwise the value passes through ConnectionStringBuilder, which upper-cases
                // PostgreSQL keys and swaps in a decrypted password.
                if (cfg.ConnectionString != null && cfg.ConnectionString != "")
                    mConnectionString = ConnectionStringBuilder.GetConnectionString(
                        mProviderName, cfg.ConnectionString);

                // SetLastUsedCsets resolves the name against the server path.
                if (cfg.LastUsedCsets != null && cfg.LastUsedCsets != "")
                    SetLastUsedCsets(cfg.LastUsedCsets);

                // Skipped when InitializePath has already set the path, so an explicit non-null
                // path wins over the config file whichever is applied first.
                if (!IsServerDBPathInitialized() && cfg.DatabasePath != null && cfg.DatabasePath != "")
                    mServerDbPath = cfg.DatabasePath;

                // Prefix, suffix and both collations keep their previous values, empty by default,
                // when the config leaves them null or empty.
                if (cfg.DatabasePrefix != null && cfg.DatabasePrefix != "")
                    mDatabasePrefix = cfg.DatabasePrefix;

                if (cfg.DatabaseSuffix != null && cfg.DatabaseSuffix != "")
                    mDatabaseSuffix = cfg.DatabaseSuffix;

                if (cfg.DatabaseCollation != null && cfg.DatabaseCollation != "")
                    mDatabaseCollation = cfg.DatabaseCollation;

                if (cfg.ColumnCollation != null && cfg.ColumnCollation != "")
                    mColumnCollation = cfg.ColumnCollation;

                // mIsolationLevel has no initializer, so GetIsolationLevel returns null until a
                // config supplies a non-empty value.
                if (!string.IsNullOrEmpty(cfg.IsolationLevel))
                    mIsolationLevel = cfg.IsolationLevel;

                // Only null is filtered here, so an empty admin connection string or an empty
                // creation command text from the config does replace the current value.
                if (cfg.AdminConnectionString != null)
                    mAdminConnectionString = cfg.AdminConnectionString;

                if (cfg.DatabaseCreationCommands != null)
                    mDatabaseCreationCommands = cfg.DatabaseCreationCommands;

                // Matching ignores case: y, yes or true turn it on, and anything else, including
                // null or empty, turns it off.
                mbAreMySqlTmpTablesOnMemory = ReadBooleanValue(
                    cfg.MySqlTmpTablesOnMemory);
            }

            /// <summary>
            /// A null argument leaves the matching field as it was, but an empty string overwrites
            /// it; either way the path is marked as explicitly set.
            /// </summary>
            internal void InitializePath(string path, string prefix, string suffix)
            {
                if (path != null)
                    mServerDbPath = path;

                if (prefix != null)
                    mDatabasePrefix = prefix;

                if (suffix != null)
                    mDatabaseSuffix = suffix;

                mbServerDbPathInitialized = true;
            }

            internal void SetMaxCachedTrees(int maxCachedTrees)
            {
                mMaxCachedTrees = maxCachedTrees;
            }

            internal void ConfigureBlobStorageForDatalayerTesting(
                FSBlobStorage blobStorage)
            {
                mBlobStorage = blobStorage;
            }

            /// <summary>
            /// A relative name is placed under the server path, so a name like csets.txt becomes
            /// that file inside ServerPath.Get(). Path.Combine returns the name unchanged when it
            /// is already rooted.
            /// </summary>
            internal void SetLastUsedCsets(string lastUsedCsets)
            {
                if (lastUsedCsets == null || lastUsedCsets == string.Empty)
                {
                    mLastUsedCsets = string.Empty;
                    return;
                }

                mLastUsedCsets = Path.Combine(ServerPath.Get(), lastUsedCsets);
            }

            internal void SetSizeLimitToRetriveAllChangesetsGuidsForTestingPurposes(
                int size)
            {
                mSizeLimitToRetrieveAllCsGuids = size;
            }

            private bool ReadBooleanValue(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return false;

                value = value.ToLowerInvariant();
                return value == "y" || value == "yes" || value == "true";
            }

            string mConnectionString = "";
            int mCommandTimeout = -1;

            int mMaxCachedTrees = 50;
            long mFullTreeRevisionsLoad = 20000;
            int mInClauseLimit = 50;

            string mDatabasePrefix = "";
            string mDatabaseSuffix = "";
            string mDatabaseCollation = "";
            string mColumnCollation = "";
            string mServerDbPath = string.Empty;

            /// <summary>
            /// Holds -1 until InitializeFromDbConf sets it, either from the config or derived from
            /// mMaxCachedTrees.
            /// </summary>
            int mLastUsedCsetsLoad = -1;
            string mLastUsedCsets = string.Empty;

            int mCommentLimit = 1000;

            const int SIZE_LIMIT_TO_RETRIEVE_ALL_CS_GUIDS = 10000;
            const int SIZE_LIMIT_TO_PROCESS_IN_BLOCK = 10000;

            /// <summary>
            /// Unlike most limits, these two are never read from DbConfig; only their setters
            /// change them.
            /// </summary>
            int mSizeLimitToRetrieveAllCsGuids = SIZE_LIMIT_TO_RETRIEVE_ALL_CS_GUIDS;

            int mLimitToProcessInBlock = SIZE_LIMIT_TO_PROCESS_IN_BLOCK;
            int mMultiFieldTmpTableMinSize = 50;
            int mBulkInsertMinSize = 1000;
            int mBulkLockTableMinSize = 10000;
            /// <summary>
            /// These three fields have no initializer and stay null until a config supplies them;
            /// mProviderName keeps the enum's default value.
            /// </summary>
            string mDatabaseCreationCommands;
            string mAdminConnectionString;
            string mIsolationLevel;
            ProviderName mProviderName;

            FSBlobStorage mBlobStorage = null;

            bool mbServerDbPathInitialized = false;
            bool mbAreMySqlTmpTablesOnMemory = false;

            int mMultiRowInsertMaxSize = 0;
        }
    }
}

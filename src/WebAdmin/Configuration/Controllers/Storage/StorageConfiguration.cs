/*
 * Reads and writes the repository storage settings for the admin console, choosing between the Jet
 * file store and a SQL database backend. GetBackend decides which backend is active from which
 * config files exist, and SaveConfiguration switches backends by updating one of the two files.
 * Each of the nested Jet, Sql, SqlServer and MySql classes loads a file into a view model and
 * saves it back by reading the current file, overwriting only the fields the model carries, and
 * writing it again. SqlModelFromDbConfig and UpdateDbConfigWithModel handle the SQL fields shared
 * by all database backends.
 */
using System;
using System.IO;

using Codice.CM.Data;

using WebAdmin.Configuration.Models;
using DatalayerFs;

namespace WebAdmin.Configuration.Controllers.Storage
{
    public static class StorageConfiguration
    {
        /// <summary>
        /// A jet config file wins even when a db file also exists, and when neither file is present
        /// the answer is also Jet. Only a lone db file is read for its provider.
        /// </summary>
        public static Backend GetBackend(
            string dbConfFile,
            string jetConfFile)
        {
            if (File.Exists(jetConfFile) ||
                !File.Exists(dbConfFile))
                return Backend.Jet;

            return GetBackendFromProvider(
                DbConfigStore.LoadFromFile(dbConfFile).ProviderName);
        }

        /// <summary>
        /// Maps by enum name, ignoring case, so ProviderName.sqlite becomes Backend.SQLite; a
        /// provider with no same-named backend falls back to SQLite.
        /// </summary>
        public static Backend GetBackendFromProvider(ProviderName providerName)
        {
            Backend backend;
            if (!Enum.TryParse(
                providerName.ToString(),
                true,
                out backend))
                return Backend.SQLite;

            return backend;
        }

        internal static void SaveConfiguration(
            ChangeStorageViewModel model, string jetFile, string dbFile)
        {
            if (model.TargetBackend == Backend.Jet)
            {
                // An empty path selects the default Jet directory. Otherwise the path is made
                // absolute, with a relative path resolved against the process's current directory.
                string basePath = string.IsNullOrEmpty(model.DatabasePath)
                    ? GetDefaultJetBasePath()
                    : Path.GetFullPath(model.DatabasePath);

                // The chosen base path is also passed to the parser, and the parsed file is
                // rewritten with only BasePath changed.
                FsConf conf = FsConfParser.ParseFile(jetFile, basePath);
                conf.BasePath = basePath;
                FsConfParser.WriteFile(jetFile, conf);
                return;
            }

            // For the DB config we might configure a remote server
            // for DB property which won't exist as JET property
            DbConfig config = new DbConfig();
            // Starting from the existing db file keeps its other settings; without that file a
            // fresh DbConfig is used.
            if (File.Exists(dbFile))
                config = DbConfigStore.LoadFromFile(dbFile);

            config.ProviderName = GetProviderFromBackend(model.TargetBackend);
            config.ConnectionString = model.ConnectionString;
            config.DatabasePath = model.DatabasePath;
            DbConfigStore.Save(dbFile, config);
        }

        /// <summary>
        /// Reverse of GetBackendFromProvider, matching enum names and ignoring case; any backend
        /// without a same-named provider falls back to sqlite.
        /// </summary>
        private static ProviderName GetProviderFromBackend(Backend backend)
        {
            ProviderName provider;
            if (!Enum.TryParse(
                backend.ToString(),
                true,
                out provider))
                return ProviderName.sqlite;

            return provider;
        }

        private static string GetDefaultJetBasePath()
        {
            return DefaultJetStorageDirectoryPath.Get();
        }

        private static SqlConfigurationModel SqlModelFromDbConfig(DbConfig config)
        {
            int? commandTimeout = config.CommandTimeout;
            // A stored timeout of -1 means no value and is shown as null. UpdateDbConfigWithModel
            // turns null back into -1, so the value round-trips.
            if (commandTimeout == -1)
                commandTimeout = null;

            // Text fields are trimmed on load, and TrimString keeps a null as null.
            return new SqlConfigurationModel
            {
                Backend = GetBackendFromProvider(config.ProviderName),
                CommandTimeout = commandTimeout,
                CommentLimit = config.CommentLimit,
                ConnectionString = TrimString.Trim(config.ConnectionString),
                DatabasePath = TrimString.Trim(config.DatabasePath),
                MaxCachedTrees = config.MaxCachedTrees,
                TreeRevisionsSingleReadLimit = config.FullTreeRevisionsLoad,
            };
        }

        private static void UpdateDbConfigWithModel(DbConfig config, SqlConfigurationModel model)
        {
            config.CommandTimeout = model.CommandTimeout ?? -1;
            config.CommentLimit = model.CommentLimit;
            config.ConnectionString = model.ConnectionString;
            config.DatabasePath = model.DatabasePath;
            config.MaxCachedTrees = model.MaxCachedTrees;
            // The model's TreeRevisionsSingleReadLimit is stored in FullTreeRevisionsLoad.
            config.FullTreeRevisionsLoad = model.TreeRevisionsSingleReadLimit;
        }

        public static class Jet
        {
            public static JetConfigurationModel Load(string jetConfFile)
            {
                FsConf conf = FsConfParser.ParseFile(
                    jetConfFile, StorageConfiguration.GetDefaultJetBasePath());

                // Blob size is stored in bytes and shown in gigabytes; Save converts it back with
                // GigabytesToBytes.
                return new JetConfigurationModel
                {
                    BasePath = conf.BasePath,
                    BlobMaxSize = FsConfParser.BytesToGigabytes(conf.BlobDataFileMaxSize),
                    MaxCachedTrees = conf.MaxCachedTrees,
                };
            }

            public static void Save(
                JetConfigurationModel model,
                string jetConfFile)
            {
                // Parses the current file first, so settings the model lacks are written back as
                // they were read.
                FsConf conf = FsConfParser.ParseFile(
                    jetConfFile, StorageConfiguration.GetDefaultJetBasePath());
                conf.BasePath = TrimString.Trim(model.BasePath);
                conf.BlobDataFileMaxSize =
                    FsConfParser.GigabytesToBytes(model.BlobMaxSize);
                conf.MaxCachedTrees = model.MaxCachedTrees;

                FsConfParser.WriteFile(jetConfFile, conf);
            }
        }

        public static class Sql
        {
            public static SqlConfigurationModel Load(string dbConfFile)
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);
                return StorageConfiguration.SqlModelFromDbConfig(config);
            }

            /// <summary>
            /// Read-modify-write: only the shared SQL fields are replaced, and every other setting
            /// read from the file is written back unchanged.
            /// </summary>
            public static void Save(SqlConfigurationModel model, string dbConfFile)
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);

                UpdateDbConfigWithModel(config, model);

                DbConfigStore.Save(dbConfFile, config);
            }
        }

        public static class SqlServer
        {
            private const string DEFAULT_DB_CREATION_COMMAND = "CREATE DATABASE @PlasticDatabase ON PRIMARY (" + "\r\n" +
                "    NAME=@PlasticDatabase," + "\r\n" +
                "    FILENAME='@PlasticDefaultDatabaseFile'," + "\r\n" +
                "    SIZE=10, FILEGROWTH=100" + "\r\n" +
                ")" + "\r\n" +
                "LOG ON (" + "\r\n" +
                "    NAME=@PlasticDatabase_log," + "\r\n" +
                "    FILENAME='@PlasticDefaultLogFile'," + "\r\n" +
                "    SIZE=10, FILEGROWTH=100" + "\r\n" +
                ")" + "\r\n" +
                "COLLATE @PlasticDefaultCollation";

            public static SqlServerConfigurationModel Load(string dbConfFile)
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);

                SqlConfigurationModel sqlConfig =
                    StorageConfiguration.SqlModelFromDbConfig(config);

                // An empty or missing stored command is displayed as the default template.
                string databaseCreationCommand = config.DatabaseCreationCommands;
                if (string.IsNullOrEmpty(databaseCreationCommand))
                    databaseCreationCommand = DEFAULT_DB_CREATION_COMMAND;

                return new SqlServerConfigurationModel
                {
                    SqlConfiguration = StorageConfiguration.SqlModelFromDbConfig(config),
                    BulkCopyLockTableMinRows = config.BulkLockTableMinSize,
                    BulkInsertMinRows = config.BulkInsertMinSize,
                    ColumnCollation = config.ColumnCollation,
                    DatabaseCollation = config.DatabaseCollation,
                    DatabaseCreationCommand = databaseCreationCommand,
                    InClauseLimit = config.InClauseLimit,
                    MaxRowsForMultiRowInsert = config.MultiRowInsertMaxSize,
                    TempTableMinRowsForSelect = config.MultiFieldTmpTableMinSize,
                };
            }

            public static void Save(
                SqlServerConfigurationModel model, string dbConfFile)
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);

                UpdateDbConfigWithModel(config, model.SqlConfiguration);

                string databaseCreationCommand = TrimString.Trim(
                    model.DatabaseCreationCommand);

                // Text equal to the default after trimming is stored as null, so the file keeps
                // only a custom command and Load shows the default again. The template has no
                // surrounding whitespace, so trimming does not stop an unedited default from
                // matching.
                if (databaseCreationCommand == DEFAULT_DB_CREATION_COMMAND)
                    databaseCreationCommand = null;

                config.BulkLockTableMinSize = model.BulkCopyLockTableMinRows;
                config.BulkInsertMinSize = model.BulkInsertMinRows;
                config.ColumnCollation = TrimString.Trim(model.ColumnCollation);
                config.DatabaseCollation = TrimString.Trim(model.DatabaseCollation);
                config.DatabaseCreationCommands = databaseCreationCommand;
                config.InClauseLimit = model.InClauseLimit;
                config.MultiRowInsertMaxSize = model.MaxRowsForMultiRowInsert;
                config.MultiFieldTmpTableMinSize = model.TempTableMinRowsForSelect;

                DbConfigStore.Save(dbConfFile, config);
            }
        }

        public static class MySql
        {
            public static MySqlConfigurationModel Load(string dbConfFile)
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);

                return new MySqlConfigurationModel
                {
                    SqlConfiguration = StorageConfiguration.SqlModelFromDbConfig(config),
                    AllowTemporaryTablesInMemory =
                        ReadBooleanValue(config.MySqlTmpTablesOnMemory),
                    InClauseLimit = config.InClauseLimit,
                    TransactionIsolationLevel = config.IsolationLevel,
                };
            }

            public static void Save(MySqlConfigurationModel model, string dbConfFile)
            {
                DbConfig config = DbConfigStore.LoadFromFile(dbConfFile);

                UpdateDbConfigWithModel(config, model.SqlConfiguration);

                // Written with bool.ToString(), giving "True" or "False"; ReadBooleanValue
                // lower-cases it, so "True" reads back as true.
                config.MySqlTmpTablesOnMemory =
                    model.AllowTemporaryTablesInMemory.ToString();
                config.InClauseLimit = model.InClauseLimit;
                config.IsolationLevel =
                    TrimString.Trim(model.TransactionIsolationLevel);

                DbConfigStore.Save(dbConfFile, config);
            }

            /// <summary>
            /// Accepts y, yes or true in any letter case; null, empty or anything else reads as
            /// false.
            /// </summary>
            public static bool ReadBooleanValue(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return false;

                value = value.ToLowerInvariant();
                return value == "y" || value == "yes" || value == "true";
            }
        }

        internal static class TrimString
        {
            /// <summary>
            /// Trims surrounding whitespace but passes null through instead of calling Trim on it.
            /// </summary>
            internal static string Trim(string value)
            {
                return value == null
                     ? null
                     : value.Trim();
            }
        }
    }
}

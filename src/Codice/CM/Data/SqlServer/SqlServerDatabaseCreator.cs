/*
 * Creates SQL Server databases and their tables and checks whether tables or databases exist.
 * CreateDb runs a creation script on the master database: the configured one, or a default with
 * file paths and collation filled in. It then applies recovery and snapshot settings through ALTER
 * statements whose failures are tolerated. ExecuteCreateTablesScript loads a DDL script by name
 * and fills in the column collation. For module repositories it first creates the schema, then
 * runs the script batch by batch, rewriting table prefixes for the connection's RepId. The
 * existence checks query information_schema or sys.databases.
 */
using System;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerDatabaseCreator : DatabaseCreator
    {
        internal SqlServerDatabaseCreator(DataManager dataManager)
        {
            mDataManager = dataManager;
        }

        /// <summary>
        /// Splits tableSpec into schema and table, then counts matching base tables in
        /// information_schema. For example, "branch" is looked up as dbo.branch. Views do not
        /// count.
        /// </summary>
        internal override bool TableExists(CmConnection conn, string dbName, string tableSpec)
        {
            string tableSchema = string.Empty;
            string tableName = string.Empty;
            GetTableSpecParts(tableSpec, out tableSchema, out tableName);

            // Both parts are embedded as literals with single quotes doubled by EscapeSqlLiteral,
            // so o'x becomes 'o''x'.
            string tableExitsCommand = string.Format(
                "select " +
                "count(table_name) " +
                "from information_schema.tables " +
                "where " +
                " table_schema = '{0}' and " +
                " table_name = '{1}' and " +
                " table_type = 'BASE TABLE'",
                EscapeSqlLiteral(tableSchema), EscapeSqlLiteral(tableName));

            try
            {
                long tableExists = mDataConn.ExecuteNonTransactedScalar(
                    conn,
                    tableExitsCommand);
                bool bTableExists = tableExists > 0;

                mLog.DebugFormat(
                    "Table exists query for table {0} returned: {1}",
                    tableSpec, bTableExists);

                return bTableExists;
            }
            catch(Exception ex)
            {
                // Any failure is logged and reported as false, so a failed query looks the same as
                // a missing table to the caller.
                mLog.ErrorFormat("Error checking if table {0} exists: {1}",
                    tableSpec, ex.Message);
                return false;
            }
        }

        public override void ExecuteCreateTablesScript(CmConnection conn, string dabaseName, string contentResourceName)
        {
            try
            {
                // Only repositories.ddl.sql and repository.ddl.sql resolve to script text, so the
                // name must be one of those two.
                string databaseCreationScript = ApplyColumnsCollation(
                    GetScriptContent(contentResourceName));

                // The schema is created only for module RepIds other than RepId.Invalid, and
                // before the tables that are placed in it.
                if (conn.RepId.IsModule())
                {
                    if (!conn.RepId.Equals(RepId.Invalid))
                    {
                        CreateSchema(conn);
                    }
                }

                CreateTables(conn, databaseCreationScript);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in DoExecuteDatabaseScript. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
        }

        public override void CreateDb(string databaseName)
        {
            // The connection goes to master, because CREATE DATABASE runs outside the database
            // being created.
            string connectionString = mDataConn.GetConnectionString("master");
            SqlConnection connection = new SqlConnection(connectionString);

            var dbCreationScript = mDataConn.GetConnectionConfig().ConfigParams.GetDatabaseCreationCommands();

            // A null or empty config value falls back to DEFAULT_DB_CREATION_SCRIPT.
            if (dbCreationScript == null || dbCreationScript == "")
                dbCreationScript = DEFAULT_DB_CREATION_SCRIPT;

            var vardDbCreationScript = ReplaceVars(dbCreationScript, databaseName);

            SqlCommand command = new SqlCommand(vardDbCreationScript, connection);

            connection.Open();
            command.ExecuteNonQuery();
            command.Dispose();

            // The ALTER statements reuse the still-open master connection. The database name is
            // inserted into them unquoted.
            var cmConn = new CmConnection(databaseName, connection);

            // These ALTER statements go through AlterDatabase, so a SqlException from them is only
            // logged and database creation still goes ahead.
            AlterDatabase(cmConn, string.Format("ALTER DATABASE {0} SET RECOVERY SIMPLE", databaseName));
            AlterDatabase(cmConn, string.Format("ALTER DATABASE {0} SET READ_COMMITTED_SNAPSHOT ON", databaseName));
            AlterDatabase(cmConn, string.Format("ALTER DATABASE {0} SET ALLOW_SNAPSHOT_ISOLATION ON", databaseName));
            connection.Close();
        }

        /// <summary>
        /// Runs each batch separated by GO on its own, skipping blank ones. A SqlException stops
        /// the rest of the batches and is logged, then thrown. Other exceptions are still thrown.
        /// </summary>
        private void CreateTables(CmConnection conn, string sql)
        {
            try
            {
                // Each piece of the split is one batch and runs as its own command, in order.
                string[] createTableScripts = Parse(sql);

                foreach (string createTableScript in createTableScripts)
                {
                    if (!string.IsNullOrWhiteSpace(createTableScript))
                    {
                        string resultCreateTableScript = createTableScript;

                        // Batches are passed through ConvertPrefixedTable with the module
                        // separator only when the RepId is not RepId.Invalid. Otherwise they run
                        // as written.
                        if (!conn.RepId.Equals(RepId.Invalid))
                        {
                            resultCreateTableScript = ModuleQueryConverter.ConvertPrefixedTable(
                                conn.RepId, createTableScript, mDataConn.ModuleSeparator);
                        }

                        mDataConn.ExecuteNonTransactedNonQuery(conn, resultCreateTableScript);
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                mLog.ErrorFormat("Error in ExecuteScript. {0}", sqlEx.Message);
                mLog.Debug(sqlEx.StackTrace);
                throw;
            }
        }

        private void AlterDatabase(CmConnection conn, string sql)
        {
            try
            {
                CreateTables(conn, sql);
            }
            catch (SqlException)
            {
                // Already logged by CreateTables; database creation goes ahead.
            }
        }

        private void CreateSchema(CmConnection conn)
        {
            var createSchemaCmd = string.Format(
               "CREATE SCHEMA {0}",
               ModuleQueryConverter.GetModuleName(conn.RepId));

            mDataConn.ExecuteNonTransactedNonQuery(conn, createSchemaCmd);
        }

        private string[] Parse(string sql)
        {
            // The pattern matches GO at the start of any line, in any case, with no word boundary.
            // So "A\nGO\nB" splits into "A\n" and "\nB". A line beginning with "good" would also
            // split there, and the rest of that line would move to the next piece.
            Regex cGoReg = new Regex(@"^GO", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            string[] results = cGoReg.Split(sql);

            return results;
        }

        internal override bool DatabaseExists(string dbName)
        {
            string connectionString = mDataConn.GetConnectionString("master");
            System.Data.IDbConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                System.Data.IDbCommand checkDatabaseExistsCommand = connection.CreateCommand();
                checkDatabaseExistsCommand.CommandText = "SELECT name FROM sys.databases where name = @dbName";
                System.Data.IDbDataParameter dbNameParam = checkDatabaseExistsCommand.CreateParameter();
                dbNameParam.ParameterName = "@dbName";
                // A null name becomes DBNull. No row matches it, so the method returns false.
                dbNameParam.Value = (object)dbName ?? DBNull.Value;
                checkDatabaseExistsCommand.Parameters.Add(dbNameParam);
                object result = checkDatabaseExistsCommand.ExecuteScalar();
                // ExecuteScalar returns null when the query yields no row, so any returned name
                // means the database exists.
                return result != null;
            }
            finally
            {
                connection.Close();
            }
        }

        internal string ObtainDatabaseCollation()
        {
            string dbCollation = mDataConn.GetConnectionConfig().
                ConfigParams.GetDatabaseCollation();

            if (!string.IsNullOrEmpty(dbCollation))
                return dbCollation;

            return SQL_SERVER_DEFAULT_COLLATION;
        }

        /// <summary>
        /// The spec is split on dots. "cm.branch" gives schema cm and table branch. A spec with no
        /// dot keeps dbo and the whole spec. Parts after the second are ignored, so "a.b.c" gives a
        /// and b.
        /// </summary>
        void GetTableSpecParts(string tableSpec, out string tableSchema, out string tableName)
        {
            tableSchema = "dbo";
            tableName = tableSpec;

            string[] parts = tableSpec.Split('.');

            if (parts.Length < 2)
                return;

           tableSchema = parts[0];
           tableName = parts[1];
        }

        static string EscapeSqlLiteral(string value)
        {
            // Null passes through unchanged, and any other value has each single quote doubled.
            if (value == null)
                return value;

            return value.Replace("'", "''");
        }

        string ApplyColumnsCollation(string databaseCreationScript)
        {
            // The cast requires the data manager to be a SqlServerDataManager. The column
            // collation it returns is separate from the database collation used in CreateDb.
            SqlServerDataManager sqlManager = (SqlServerDataManager)mDataManager;

            string columnCollation = sqlManager.ObtainColumnCollation();

            return databaseCreationScript.Replace(
                COLLATION_REPLACE_STRING, columnCollation);
        }

        string ReplaceVars(string dbCreationCommand, string databaseName)
        {
            string dataFilePath = mDataConn.GetDatabaseFilePath(databaseName);
            string logDataFilePath = dataFilePath + ".log";
            string dbCollation = ObtainDatabaseCollation();

            // No variable name is a prefix of another except the database name, which is a prefix
            // of its own _log form. In the default script, @PlasticDatabase_log therefore becomes
            // repo1_log for a database named repo1. The log file path is the data file path with
            // .log appended.
            return dbCreationCommand.
                Replace(PLASTIC_DATABASE_NAME_VAR_STRING, databaseName).
                Replace(PLASTIC_DEFAULT_DATABASE_FILE_VAR_STRING, dataFilePath).
                Replace(PLASTIC_DEFAULT_COLLATION_VAR_STRING, dbCollation).
                Replace(PLASTIC_DEFAULT_LOG_FILE_VAR_STRING, logDataFilePath);
        }

        static string GetScriptContent(string name)
        {
            // Any other name returns null.
            if (name == REPOSITORIES_DDL_SCRIPT_NAME)
                return Repositories.Sql;

            if (name == REPOSITORY_DDL_SCRIPT_NAME)
                return Repository.Sql;

            return null;
        }

        const string COLLATION_REPLACE_STRING = "#COLUMN_COLLATION#";

        const string SQL_SERVER_DEFAULT_COLLATION = "Latin1_General_CI_AI";

        const string PLASTIC_DATABASE_NAME_VAR_STRING = "@PlasticDatabase";
        const string PLASTIC_DEFAULT_DATABASE_FILE_VAR_STRING = "@PlasticDefaultDatabaseFile";
        const string PLASTIC_DEFAULT_COLLATION_VAR_STRING = "@PlasticDefaultCollation";
        const string PLASTIC_DEFAULT_LOG_FILE_VAR_STRING = "@PlasticDefaultLogFile";

        const string REPOSITORIES_DDL_SCRIPT_NAME = "repositories.ddl.sql";
        const string REPOSITORY_DDL_SCRIPT_NAME = "repository.ddl.sql";

        /// <summary>
        /// SIZE and FILEGROWTH are given without a unit. The file paths are quoted, while the
        /// database name and collation are inserted bare.
        /// </summary>
        const string DEFAULT_DB_CREATION_SCRIPT = "CREATE DATABASE @PlasticDatabase ON PRIMARY " +
            "(NAME=@PlasticDatabase, FILENAME='@PlasticDefaultDatabaseFile', SIZE=10, FILEGROWTH=100) " +
            "LOG ON " +
            "(NAME=@PlasticDatabase_log, FILENAME='@PlasticDefaultLogFile', SIZE=10, FILEGROWTH=100) " +
            "COLLATE @PlasticDefaultCollation ";

        DataManager mDataManager;
    }
}

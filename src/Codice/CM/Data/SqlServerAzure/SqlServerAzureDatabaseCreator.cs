/*
 * Creates repository storage on Azure SQL, where each repository is a schema owned by a database
 * user of the same name, created with a password. CreateDb makes only the user and schema.
 * ExecuteCreateTablesScript then fills the schema from the embedded script after substituting the
 * collation and the schema name. Schema checks first ask the provider whether the virtual database
 * exists and only then query sys.schemas, while table checks read information_schema. The code
 * casts the data connection to SqlServerAzureDataConnection and the data manager to
 * SqlServerAzureDataManager, so it needs both.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure
{
    public class SqlServerAzureDatabaseCreator : DatabaseCreator
    {
        internal SqlServerAzureDatabaseCreator(DataManager dataManager)
        {
            mDataManager = dataManager;
        }

        public override void CreateDb(string schemaName)
        {
            CreateSchema(schemaName);
        }

        /// <summary>
        /// The collation is applied before the schema name, each as a plain string Replace over the
        /// whole text. Any failure is logged, with its stack trace at debug level, and rethrown
        /// unchanged.
        /// </summary>
        public override void ExecuteCreateTablesScript(
            CmConnection conn,
            string schemaName,
            string contentResourceName)
        {
            try
            {
                string text = GetScript(contentResourceName);

                text = ApplyColumnsCollation(text);

                text = text.Replace(SCHEMA_REPLACE_STRING, schemaName);

                mDataConn.ExecuteNonTransactedNonQuery(conn, text);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in DoExecuteDatabaseScript. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
        }

        internal override bool DatabaseExists(string schemaName)
        {
            return SchemaExists(schemaName);
        }

        /// <summary>
        /// Returns false without calling the base check when the schema is missing, so the base
        /// query never runs against a schema that isn't there.
        /// </summary>
        internal override bool ModuleExists(SqlDataQuery dataQuery, RepId repId)
        {
            string schemaName = mDataConn.GetRepositoryDatabaseName(repId);
            if (!SchemaExists(schemaName))
                return false;

            return base.ModuleExists(dataQuery, repId);
        }

        /// <summary>
        /// Both names are embedded as literals with their quotes doubled, so O'x becomes O''x. A
        /// count above 0 means the table was found. Any error, including a failed query, is logged
        /// and reported as false rather than thrown.
        /// </summary>
        internal override bool TableExists(
            CmConnection conn, string schemaName, string tableName)
        {
            string query =
                string.Format(@"SELECT count(table_name) " +
                  "  FROM information_schema.tables " +
                  " WHERE table_schema = '{0}' AND table_name = '{1}' " +
                  "   AND table_type = 'BASE TABLE'",
                  EscapeSqlLiteral(schemaName), EscapeSqlLiteral(tableName));

            try
            {
                long count = mDataConn.ExecuteNonTransactedScalar(conn, query);

                bool bExists = count > 0;

                mLog.DebugFormat("Table exists query for table {0}.{1} returned: {2}",
                    schemaName, tableName, bExists);

                return bExists;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error checking if table {0}.{1} exists: {2}",
                    schemaName, tableName, ex.Message);

                return false;
            }
        }

        /// <summary>
        /// If the provider says the virtual database doesn't exist, no connection is opened.
        /// Otherwise an admin connection looks up the name in sys.schemas through a parameter, with
        /// null sent as DBNull. ExecuteScalar returns null when there is no row, so a non-null
        /// result means the schema exists. The finally closes the connection even if the query
        /// throws.
        /// </summary>
        private bool SchemaExists(
            string schemaName)
        {
            SqlServerAzureDataConnection dataConnection =
                (SqlServerAzureDataConnection)mDataConn;

            if (!dataConnection.ExistsVirtualDatabase(schemaName))
                return false;

            string connectionString = dataConnection.GetAdminConnectionString(schemaName);

            IDbConnection connection = new SqlConnection(connectionString);

            try
            {
                OpenAzureSqlConnection.WithRetries(connection, mLog);

                IDbCommand command = connection.CreateCommand();
                command.CommandText =
                    "SELECT name FROM sys.schemas where name = @schemaName";

                IDbDataParameter schemaParam = command.CreateParameter();
                schemaParam.ParameterName = "@schemaName";
                schemaParam.Value = (object)schemaName ?? DBNull.Value;
                command.Parameters.Add(schemaParam);

                object result = command.ExecuteScalar();

                return result != null;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Maps the two known resource names to the embedded scripts and returns null for any other
        /// name. Because it hides the base GetScript with new, only calls made through this class
        /// reach it.
        /// </summary>
        private new string GetScript(string contentResourceName)
        {
            if (contentResourceName == "repositories.ddl.sql")
                return Repositories.Sql;

            if (contentResourceName == "repository.ddl.sql")
                return Repository.Sql;

            return null;
        }

        /// <summary>
        /// The cast throws InvalidCastException unless mDataManager is a SqlServerAzureDataManager.
        /// </summary>
        private string ApplyColumnsCollation(string databaseCreationScript)
        {
            SqlServerAzureDataManager sqlServerAzureManager =
                (SqlServerAzureDataManager)mDataManager;

            string columnCollation = sqlServerAzureManager.ObtainColumnCollation();

            return databaseCreationScript.Replace(COLLATION_REPLACE_STRING, columnCollation);
        }

        /// <summary>
        /// Runs three statements on one connection opened with the creation admin string. The user
        /// comes first, because CREATE SCHEMA names it as owner. Next comes the schema, and last
        /// GRANT CREATE TABLE, so that the user can run the table script. User and schema share the
        /// bracket-quoted name, and the provider's password is embedded as an escaped literal. No
        /// transaction wraps the steps, so a failure leaves the earlier ones in place.
        /// </summary>
        private void CreateSchema(string schemaName)
        {
            SqlServerAzureDataConnection dataConnection =
                (SqlServerAzureDataConnection)mDataConn;

            string connectionString = dataConnection.GetAdminConnectionStringForCreation(
                schemaName);

            string quotedSchemaName = QuoteIdentifier(schemaName);

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                OpenAzureSqlConnection.WithRetries(connection, mLog);

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = string.Format(
                        "CREATE USER {0} WITH PASSWORD = '{1}', DEFAULT_SCHEMA = {0}",
                        quotedSchemaName,
                        EscapeSqlLiteral(dataConnection.GetPassword(schemaName)));
                    command.ExecuteNonQuery();

                    command.CommandText = string.Format(
                        "CREATE SCHEMA {0} AUTHORIZATION {0}",
                        quotedSchemaName);
                    command.ExecuteNonQuery();

                    command.CommandText = string.Format(
                        "GRANT CREATE TABLE TO {0}",
                        quotedSchemaName);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a string literal. Null passes through
        /// as null, which string.Format then writes as empty text.
        /// </summary>
        static string EscapeSqlLiteral(string value)
        {
            if (value == null)
                return null;

            return value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the name in brackets and doubles any ], so a]b becomes [a]]b]. Null gives [].
        /// </summary>
        static string QuoteIdentifier(string value)
        {
            return "[" + (value ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Replaced together with its brackets, so the schema name appears unquoted in the script.
        /// </summary>
        private const string SCHEMA_REPLACE_STRING = "[SCHEMA]";
        private const string COLLATION_REPLACE_STRING = "#COLUMN_COLLATION#";

        private DataManager mDataManager;
    }
}

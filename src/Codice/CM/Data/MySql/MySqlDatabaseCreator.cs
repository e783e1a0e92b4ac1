/*
 * Creates MySQL databases and their tables and reports whether a database or table exists.
 * CreateDb connects with a connection string stripped of its database entry, since the target
 * database does not exist yet; ExecuteCreateTablesScript then runs one of two embedded DDL
 * scripts, rewritten by ModuleQueryConverter when the connection carries a valid repository id.
 * The existence checks turn any failure into false instead of throwing.
 */
using System;
using System.Data;

using MySql.Data.MySqlClient;

using Codice.CM.Common;

namespace Codice.CM.Data.MySql
{
    class MySqlDatabaseCreator : DatabaseCreator
    {
        public override void CreateDb(string databaseName)
        {
            string connString = GetCreateDbConnString();
            IDbConnection conn = new MySqlConnection(connString);

            try
            {
                conn.Open();

                IDbCommand cmd = conn.CreateCommand();
                // Backticks in the name are doubled so it stays one quoted identifier; for example
                // a`b becomes `a``b`.
                cmd.CommandText =
                    "CREATE DATABASE `" + databaseName.Replace("`", "``") + "`";
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            finally
            {
                conn.Close();
            }
        }

        public override void ExecuteCreateTablesScript(
                CmConnection cmconn,
                string dabaseName,
                string contentResourceName)
        {
            // Only repositories.ddl.sql and repository.ddl.sql map to a script; any other name
            // yields null.
            string script = GetScriptContent(contentResourceName);

            try
            {
                string scriptToExecute = script;
                if (!cmconn.RepId.Equals(RepId.Invalid))
                {
                    scriptToExecute = ModuleQueryConverter.ConvertPrefixedTable(
                        cmconn.RepId, script, mDataConn.ModuleSeparator);
                }

                mDataConn.ExecuteNonTransactedNonQuery(cmconn, scriptToExecute);
            }
            catch (Exception ex)
            {
                // Failures are logged, the stack trace at debug level, and rethrown unchanged.
                DatabaseCreator.mLog.ErrorFormat(
                    "Error in DoExecuteDatabaseScript. {0}", ex.Message);
                DatabaseCreator.mLog.Debug(ex.StackTrace);

                throw;
            }
        }

        /// <summary>
        /// A successful open counts as proof the database exists; any exception, whether from a
        /// missing database, bad credentials or an unreachable server, reports false.
        /// </summary>
        internal override bool DatabaseExists(string dbName)
        {
            string connString = mDataConn.GetConnectionString(dbName);
            MySqlConnection conn = new MySqlConnection(connString);

            try
            {
                conn.Open();
                conn.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Counts base tables, so views are excluded, named tableName in schema dbName; both values
        /// go through GetStringEscaped before being placed inside quotes. Errors are logged and
        /// read as false.
        /// </summary>
        internal override bool TableExists(CmConnection conn, string dbName, string tableName)
        {
            string query = string.Format(
                "select count(table_name) from information_schema.tables where " +
                    "table_name = '{0}' and table_schema = '{1}' and table_type = 'BASE TABLE'",
                    mDataConn.GetStringEscaped(tableName), mDataConn.GetStringEscaped(dbName));
            try
            {
                long count = mDataConn.ExecuteNonTransactedScalar(conn, query);
                bool tableExists = (count > 0);
                DatabaseCreator.mLog.DebugFormat(
                    "Table exists query for table {0} returned: {1}", tableName, tableExists);
                return tableExists;
            }
            catch (Exception ex)
            {
                DatabaseCreator.mLog.ErrorFormat("Error checking if table {0} exists: {1}",
                    tableName, ex.Message);
                return false;
            }
        }

        private string GetCreateDbConnString()
        {
            // NOTHING is passed as the database name and every ;-separated entry containing it is
            // dropped, the rest rejoined each with a trailing ;. Example:
            // Server=h;Database=NOTHING;Pooling=true becomes Server=h;Pooling=true;.
            string connStr = mDataConn.GetConnectionString("NOTHING");
            string[] connValues = connStr.Split(';');

            string result = string.Empty;
            foreach (string connValue in connValues)
            {
                if (connValue.IndexOf("NOTHING") >= 0)
                    continue;

                result += connValue + ";";
            }

            return result;
        }

        static string GetScriptContent(string name)
        {
            if (name == "repositories.ddl.sql")
                return Repositories.Sql;

            if (name == "repository.ddl.sql")
                return Repository.Sql;

            return null;
        }
    }
}

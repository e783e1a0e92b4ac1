/*
 * Adapts the shared DataConnection to MySQL: connection-string defaults, the '?' parameter prefix,
 * read-committed transactions, literal escaping and adapter-based reads. Every connection it
 * builds allows local-file loading. GetTmpTableName, CreateTmpTable and DropTmpTable are used in
 * that order on one connection, since a MySQL temporary table lives only in the session that
 * created it.
 */
using System;
using System.Data;
using System.Globalization;

using MySql.Data.MySqlClient;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Data.MySql
{
    internal class MySqlDataConnection : DataConnection
    {
        /// <summary>
        /// Read committed is handed to the base here; BeginTransaction opens every transaction with
        /// mIsolationLevel.
        /// </summary>
        internal MySqlDataConnection(
            ConnectionConfig connConfig)
            : base(connConfig, IsolationLevel.ReadCommitted)
        {
        }

        protected override string GetDefaultConnectionString()
        {
            return DEFAULT_CONNECTION_STRING;
        }

        protected override string GetDefaultConnectionEncoding()
        {
            return DEFAULT_CONNECTION_ENCODING;
        }

        protected override string GetConnectionEncodingKey()
        {
            return CONNECTION_ENCODING_KEY;
        }

        protected override string GetConnectionValuesSeparator()
        {
            return CONNECTION_VALUES_SEPARATOR;
        }

        internal override char GetParametersNamePrefix()
        {
            return '?';
        }

        internal override CmConnection CreateConnection(
            string databaseName,
            string connectionString)
        {
            // MySqlRevisionsTmpTableBuilder loads ids with LOAD DATA LOCAL INFILE, which the
            // client keeps off unless the connection allows it.
            MySqlConnectionStringBuilder builder =
                new MySqlConnectionStringBuilder(connectionString);
            builder.AllowLoadLocalInfile = true;

            return new CmConnection(
                databaseName,
                new MySqlConnection(builder.ConnectionString));
        }

        /// <summary>
        /// Fills with the invariant culture so parsing does not depend on the thread's culture, and
        /// accepts exactly one result set: zero or several, as from a batch of selects, throw
        /// NOT_VALID_QUERY.
        /// </summary>
        internal override DataSet GetDataSet(CmCommand cmd)
        {
            MySqlDataAdapter da = new MySqlDataAdapter((MySqlCommand)cmd.Cmd);
            try
            {
                DataSet ds = new DataSet();
                ds.Locale = CultureInfo.InvariantCulture;
                da.Fill(ds);

                if (ds.Tables.Count != 1)
                    throw new CmException("NOT_VALID_QUERY");

                ds.Tables[0].TableName = "plasticTable";
                return ds;
            }
            finally
            {
                // The command's connection is saved before the adapter is disposed and assigned
                // back after, so cmd still refers to the same connection whatever the disposal
                // does.
                IDbConnection currentConnection = cmd.Cmd.Connection;
                da.Dispose();
                cmd.Cmd.Connection = currentConnection;
            }
        }

        /// <summary>
        /// Runs a copy of cmd on the same connection and transaction with the same text and
        /// parameters, leaving the caller's command untouched; only the first result set is loaded,
        /// with no count check.
        /// </summary>
        internal override DataTable GetDataTable(CmCommand cmd)
        {
            IDbConnection currentConnection = cmd.Cmd.Connection;

            IDbCommand newCmd = currentConnection.CreateCommand();
            newCmd.Transaction = cmd.Cmd.Transaction;
            newCmd.CommandText = cmd.Cmd.CommandText;
            CopyCommandParameters(cmd.Cmd, newCmd);

            MySqlDataAdapter da = new MySqlDataAdapter((MySqlCommand)newCmd);

            try
            {
                DataTable table = new DataTable();
                table.Locale = CultureInfo.InvariantCulture;
                da.Fill(table);
                return table;
            }
            finally
            {
                da.Dispose();
            }
        }

        internal override IDbTransaction BeginTransaction(CmConnection cmconn)
        {
            return ((MySqlConnection)cmconn.Conn).BeginTransaction(mIsolationLevel);
        }

        internal override string GetStringEscaped(string textField)
        {
            if (textField == null)
                return null;

            // Backslashes are doubled before NUL is rewritten, otherwise the backslash of the new
            // \0 would be doubled too; quotes can go first since '' holds no backslash. Example:
            // O'B\x becomes O''B\\x.
            return textField.
                Replace("'", "''").
                Replace("\\", "\\\\").
                Replace("\0", "\\0");
        }

        internal override string GetParamStringEscaped(string paramText)
        {
            if (paramText == null)
                return null;

            // Typographic quotes U+2018 and U+2019 become a plain apostrophe; nothing else
            // changes.
            return paramText.
                Replace("\u2018", "'").
                Replace("\u2019", "'");
        }

        internal string GetTmpTableName()
        {
            // Format N gives 32 hex digits without dashes, so names are tmp_ plus 32 hex
            // characters, distinct per call.
            return TMP_TABLE_PREFIX + Guid.NewGuid().ToString("N");
        }

        internal void CreateTmpTable(
            CmConnection conn, string tmpTableName,
            string tableFields, string primaryKey)
        {
            // The last placeholder picks MEMORY when AreMySqlTmpTablesOnMemory is set, InnoDB
            // otherwise. Example: fields 'iobjid BIGINT' and key 'iobjid' give (iobjid BIGINT,
            // PRIMARY KEY (iobjid)) ENGINE = InnoDB.
            string createQuery = string.Format(
                CREATE_TMP_TABLE_QUERY,
                tmpTableName,
                tableFields,
                primaryKey,
                mConnectionConfig.ConfigParams.AreMySqlTmpTablesOnMemory ? MEMORY_ENGINE : DISK_ENGINE);

            ExecuteNonQuery(conn, createQuery);
        }

        internal void DropTmpTable(
            CmConnection conn, string tmpTableName)
        {
            // IF EXISTS lets this run from a finally block even when the table was never created.
            ExecuteNonQuery(conn, string.Format(DROP_TMP_TABLE_QUERY, tmpTableName));
        }

        const string CONNECTION_VALUES_SEPARATOR = ";";
        const string CONNECTION_ENCODING_KEY = "";
        const string DEFAULT_CONNECTION_ENCODING = "";
        const string DEFAULT_CONNECTION_STRING =
            "Server=localhost; User ID=root; Database={0};" +
            " Password=<password>;Pooling=true";

        const string CREATE_TMP_TABLE_QUERY =
            "CREATE TEMPORARY TABLE {0} ({1}, PRIMARY KEY ({2})) ENGINE = {3}";
        const string MEMORY_ENGINE = "MEMORY";
        const string DISK_ENGINE = "InnoDB";

        const string DROP_TMP_TABLE_QUERY =
            "DROP TEMPORARY TABLE IF EXISTS {0}";
        const string TMP_TABLE_PREFIX = "tmp_";
    }
}

/*
 * Adapts the generic DataConnection to SQL Server through System.Data.SqlClient. It supplies
 * SqlConnection instances, '@' as the parameter prefix and ReadCommitted transactions. It also
 * runs commands into DataSet and DataTable results through SqlDataAdapter. It manages the
 * "#tmp"-prefixed local temporary tables that the readers and ACL query create and drop on a
 * single connection.
 */
using System;
using System.Data;
using System.Globalization;

using Codice.CM.Common;

using System.Data.SqlClient;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerDataConnection : DataConnection
    {
        /// <summary>
        /// ReadCommitted is stored by the base class and used by BeginTransaction for every
        /// transaction opened here.
        /// </summary>
        internal SqlServerDataConnection(ConnectionConfig connConfig)
            : base(connConfig, IsolationLevel.ReadCommitted)
        {
        }

        public override char ModuleSeparator { get { return '.'; } }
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

        internal override CmConnection CreateConnection(
            string databaseName, string connectionString)
        {
            IDbConnection connection = new SqlConnection(connectionString);
            connection.ConnectionString = connectionString;

            return new CmConnection(databaseName, connection);
        }

        /// <summary>
        /// Fills a DataSet with the command's result. It requires exactly one result table and
        /// renames that table to "plasticTable"; a command returning two SELECT results throws
        /// CmException("NOT_VALID_QUERY"). The adapter is disposed whether or not the fill
        /// succeeds.
        /// </summary>
        internal override DataSet GetDataSet(CmCommand cmd)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(
                cmd.Cmd as SqlCommand);
            try
            {
                DataSet ds = new DataSet();
                // The invariant locale keeps the DataSet's culture-dependent operations
                // independent of the server's regional settings.
                ds.Locale = CultureInfo.InvariantCulture;
                adapter.Fill(ds);

                if (ds.Tables.Count != 1)
                {
                    throw new CmException("NOT_VALID_QUERY");
                }

                ds.Tables[0].TableName = PLASTIC_TABLE_NAME;
                return ds;
            }
            finally
            {
                adapter.Dispose();
            }
        }

        /// <summary>
        /// The adapter runs on a new command created on the same connection. That command copies
        /// the transaction, text, timeout and parameters of the given command, so the result sees
        /// the caller's uncommitted work.
        /// </summary>
        internal override DataTable GetDataTable(CmCommand cmd)
        {
            IDbConnection conn = cmd.Cmd.Connection;
            IDbCommand sqlClientCommand = conn.CreateCommand();
            sqlClientCommand.Transaction = cmd.Cmd.Transaction;
            sqlClientCommand.CommandText = cmd.Cmd.CommandText;
            UpdateCommandTimeout(sqlClientCommand);

            CopyCommandParameters(cmd.Cmd, sqlClientCommand);

            SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlClientCommand as SqlCommand);
            try
            {
                DataTable res = new DataTable();
                res.Locale = CultureInfo.InvariantCulture;
                dataAdapter.Fill(res);
                return res;
            }
            finally
            {
                dataAdapter.Dispose();
            }
        }

        internal override char GetParametersNamePrefix()
        {
            return SQL_PARAMETER_NAME_PREFIX;
        }

        /// <summary>
        /// Clears every SqlClient connection pool in the process, not only the pools for this
        /// configuration.
        /// </summary>
        protected override void DoCloseAllConnections()
        {
            SqlConnection.ClearAllPools();
        }

        internal override IDbTransaction BeginTransaction(
            CmConnection conn)
        {
            // Requires the wrapped connection to be a SqlConnection; the cast throws otherwise.
            return ((SqlConnection)conn.Conn).BeginTransaction(mIsolationLevel);
        }

        internal bool IsTmpTable(string tmpTableName)
        {
            return tmpTableName.StartsWith(LOCAL_TMP_TABLE_PREFIX);
        }

        /// <summary>
        /// For example "#tmp" followed by a 32-digit hex GUID with no hyphens; the leading "#"
        /// makes SQL Server create a session-local table, so concurrent callers never share a name.
        /// </summary>
        internal virtual string GetTmpTableName()
        {
            return LOCAL_TMP_TABLE_PREFIX + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// For "#tmpab12" the statement becomes "IF object_id('tempdb..#tmpab12') is not null DROP
        /// TABLE #tmpab12", so dropping a table that was never created does not fail.
        /// </summary>
        internal void DropTmpTable(CmConnection conn, string tmpTableName)
        {
            // Only local temporary tables ("#...") live in tempdb; other names stay as given.
            ExecuteNonQuery(conn, string.Format(DROP_TMP_TABLE_QUERY,
                tmpTableName.StartsWith("#") ? "tempdb.." : string.Empty, tmpTableName));
        }

        const string CONNECTION_VALUES_SEPARATOR = ";";
        const string CONNECTION_ENCODING_KEY = "";
        const string DEFAULT_CONNECTION_ENCODING = "";
        const string DEFAULT_CONNECTION_STRING = "";
        const string DROP_TMP_TABLE_QUERY = "IF object_id('{0}{1}') is not null DROP TABLE {1}";
        const string LOCAL_TMP_TABLE_PREFIX = "#tmp";
        const string PLASTIC_TABLE_NAME = "plasticTable";
        const char SQL_PARAMETER_NAME_PREFIX = '@';
    }
}

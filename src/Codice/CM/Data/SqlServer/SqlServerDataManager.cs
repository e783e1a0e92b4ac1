/*
 * Adds SQL Server specifics to DataManager: a connectivity check and the collation to use for
 * columns. Both open short-lived connections to the "master" database. ObtainColumnCollation
 * prefers a configured collation; otherwise it reads master's collation once, forces it case- and
 * accent-sensitive and caches it in mDBCollation for later calls.
 */
using System.Data;

using Codice.CM.Common;

using System.Data.SqlClient;

namespace Codice.CM.Data.SqlServer
{
    internal class SqlServerDataManager : DataManager
    {
        /// <summary>
        /// Any failure to open throws straight out to the caller.
        /// </summary>
        public override void TestConnection()
        {
            string connectionString = mDataConn.GetConnectionString("master");

            IDbConnection conn = new SqlConnection(
                connectionString);

            conn.Open();
            conn.Close();
        }

        /// <summary>
        /// A non-empty configured collation always wins and is never cached; only the
        /// database-derived value is kept.
        /// </summary>
        internal string ObtainColumnCollation()
        {
            string confCollation =
                mDataConn.GetConnectionConfig().ConfigParams.GetColumnCollation();

            if (!string.IsNullOrEmpty(confCollation))
            {
                return confCollation;
            }

            // An empty cached value counts as unset, so the database is queried again.
            if (string.IsNullOrEmpty(mDBCollation))
            {
                mDBCollation = GetCollationFromDB();
            }

            return mDBCollation;
        }

        protected virtual string GetCollationFromDB()
        {
            string connectionString = mDataConn.GetConnectionString("master");
            return GetCollationFromDB(connectionString);
        }

        protected string GetCollationFromDB(string connString)
        {
            IDbConnection conn = new SqlConnection(connString);
            IDbCommand cmd = null;
            string collation;
            try
            {
                conn.Open();

                cmd = conn.CreateCommand();
                cmd.CommandText = QUERY_COLLATION;

                string result = ObjectManager.CheckNull(cmd.ExecuteScalar())
                    as string;

                // Replace CI and AI for CS and AS to
                // ensure case and accent sensitivity.

                collation = result.Replace("CI", "CS").Replace("AI", "AS");
            }
            finally
            {
                if (cmd != null)
                    cmd.Dispose();

                // The connection is closed even when opening, command creation or the query
                // failed.
                conn.Close();
            }

            return collation;
        }

        string mDBCollation;

        const string QUERY_COLLATION =
            "SELECT collation_name FROM sys.databases where name = 'master'";
    }
}

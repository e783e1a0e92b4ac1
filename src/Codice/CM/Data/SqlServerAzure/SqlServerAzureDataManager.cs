/*
 * Points the SQL Server data manager's connection test and collation lookup at the master database
 * through an admin connection string, and sets a fixed limit for long transactions.
 */
using System.Data.SqlClient;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureDataManager : Codice.CM.Data.SqlServer.SqlServerDataManager
    {
        public override void TestConnection()
        {
            string connectionString = mDataConn.GetAdminConnectionString("master");

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                OpenAzureSqlConnection.WithRetries(conn, mLog);
            }
        }

        /// <summary>
        /// 1800000 is 30 * 60 * 1000, three times the keep-alive threshold used by the data
        /// connection. The result of EnsureSetTransactionTimeLimit is returned as is.
        /// </summary>
        public override int SetLongTransactionKeepAlive()
        {
            return mDataConn.GetTransactionManager().EnsureSetTransactionTimeLimit(
                1800000);
        }

        protected override string GetCollationFromDB()
        {
            string connectionString = mDataConn.GetAdminConnectionString("master");

            return GetCollationFromDB(connectionString);
        }

        static readonly ILog mLog = LogManager.GetLogger("DataManager");
    }
}

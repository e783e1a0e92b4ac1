/*
 * Reads and writes the databaseinfo table, either in the repositories database or in one
 * repository's database, through a DataConnection. Row iobjid 1 holds a version number in iversion
 * and a data string in sdata, and row 2 holds the license text in sdata. Each public method
 * obtains a connection and releases it in a finally block, either itself or through the private
 * helper it calls. For that reason SaveDatabaseInfoData and GetDatabaseInfoData must not be given
 * a connection the caller still needs.
 */
using System;
using System.Data;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    class DatabaseInfo : IDatabaseInfo
    {
        internal DatabaseInfo(DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        public void SaveRepositoriesDatabaseInfoData(string data)
        {
            // There is no try here because SaveDatabaseInfoData releases the connection itself
            // after the update.
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            SaveDatabaseInfoData(conn, data);
        }

        public void SaveRepositoryDatabaseInfoData(RepId repId, string data)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            SaveDatabaseInfoData(conn, data);
        }

        public string GetRepositoriesDatabaseInfoData()
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            return GetDatabaseInfoData(conn);
        }

        public string GetRepositoryDatabaseInfoData(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            return GetDatabaseInfoData(conn);
        }

        public int GetRepositoriesDatabaseVersion()
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                return GetDatabaseVersionFromConnection(mDataConn, conn);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositoryDatabaseVersion(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                return GetDatabaseVersionFromConnection(mDataConn, conn);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Any failure, including a missing row or a CmException from the read, is rethrown as
        /// CmException ERROR_EXECUTING_QUERY with the query and the message. The command is
        /// released in every case, but the connection is left to the caller.
        /// </summary>
        internal static int GetDatabaseVersionFromConnection(
            DataConnection dataConn, CmConnection cmConn)
        {
            CmCommand cmd = dataConn.CreateCommand(
                cmConn, EnumCommandType.cmdNormal);
            try
            {
                cmd.CommandText = VERSION_QUERY;

                // ReadSingleDatabaseInfoData closes the reader before Convert runs on the value it
                // returns.
                int result = Convert.ToInt32(
                    ReadSingleDatabaseInfoData(cmd.ExecuteReader()));
                return result;
            }
            catch (Exception ex)
            {
                throw new CmException("ERROR_EXECUTING_QUERY",
                    VERSION_QUERY, ex.Message);
            }
            finally
            {
                dataConn.ReleaseCommand(cmConn, cmd);
            }
        }

        public void SetRepositoriesDatabaseVersion(int version)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                mDataConn.ExecuteNonQuery(conn, GetSQLSetDatabaseVersion(version));
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public void SetRepositoryDatabaseVersion(RepId repId, int version)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                mDataConn.ExecuteNonQuery(conn, GetSQLSetDatabaseVersion(version));
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// The version is formatted straight into the SQL, so 5 gives UPDATE databaseinfo SET
        /// iversion=5 WHERE iobjid=1.
        /// </summary>
        internal static string GetSQLSetDatabaseVersion(int version)
        {
            return string.Format("UPDATE databaseinfo SET iversion={0} WHERE iobjid=1",
                version);
        }

        public string GetLicenseFromRepositories()
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                object result = ObjectManager.CheckNull(mDataConn.ExecuteScalar(
                    conn, "SELECT sdata FROM databaseinfo WHERE iobjid=2"));

                // Null after CheckNull is returned as an empty string; Convert.ToString turns any
                // other value into text.
                if (result == null)
                    return string.Empty;

                return Convert.ToString(result);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public void SaveLicenseToRepositories(string licensedata)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                string sqlTemplate;

                // The existence check decides between UPDATE and INSERT; the check and the write
                // run as two separate statements on the same connection.
                bool bExist = LicenseInfoExists(conn);

                if (bExist)
                    sqlTemplate = ("UPDATE databaseinfo SET sdata = '{0}' WHERE iobjid = 2");
                else
                    sqlTemplate = ("INSERT INTO databaseinfo (iobjid, sdata) VALUES (2, '{0}') ");

                mDataConn.ExecuteNonQuery(conn, string.Format(sqlTemplate,
                    EscapeSqlLiteral(licensedata)));
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        void SaveDatabaseInfoData(CmConnection conn, string data)
        {
            // This only updates an existing row 1, so when that row is absent nothing is written.
            string query = string.Format(
                "UPDATE databaseinfo SET sdata = '{0}' WHERE iobjid = 1",
                EscapeSqlLiteral(data));

            try
            {
                mDataConn.ExecuteNonQuery(conn, query);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        string GetDatabaseInfoData(CmConnection conn)
        {
            string query = "SELECT sdata FROM databaseinfo WHERE iobjid = 1";

            try
            {
                object result =
                    ObjectManager.CheckNull(mDataConn.ExecuteScalar(conn, query));

                if (result == null)
                    return string.Empty;

                // A value that is not a string yields null through the as-cast rather than raising
                // an exception.
                return result as string;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside the quoted SQL literal, e.g. it's
        /// becomes it''s. Null stays null, and string.Format renders it as an empty literal.
        /// </summary>
        static string EscapeSqlLiteral(string value)
        {
            if (value == null)
                return value;

            return value.Replace("'", "''");
        }

        static object ReadSingleDatabaseInfoData(IDataReader reader)
        {
            try
            {
                object res = null;
                // Only the first column of the first row is read; a missing row or a DB null value
                // raises CmException, and the reader is closed in every case.
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    res = reader.GetValue(0);
                }
                else
                {
                    throw new CmException("DATABASE_INFO_MORE_THAN_ONE_ROW");
                }
                return res;
            }
            finally
            {
                reader.Close();
            }
        }

        bool LicenseInfoExists(CmConnection conn)
        {
            object result = ObjectManager.CheckNull(mDataConn.ExecuteScalar(conn,
                "SELECT COUNT(iobjid) FROM databaseinfo WHERE iobjid = 2"));

            if (result == null)
                return false;

            int res = Convert.ToInt32(result);

            // Only a count of exactly one counts as present, so any other count, zero included,
            // makes SaveLicenseToRepositories choose INSERT.
            return res == 1;
        }

        DataConnection mDataConn;

        const string VERSION_QUERY =
            "SELECT iversion FROM databaseinfo WHERE iobjid=1";
    }
}

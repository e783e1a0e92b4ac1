/*
 * Bulk-inserts a DataTable into an Azure SQL table using the base copier's SqlBulkCopy creation
 * and writing. It adds error logging that follows the full inner-exception chain. Errors that
 * SqlServerAzureMaxDbSizeError recognizes as the database size limit are replaced by the exception
 * that class builds.
 */
using System;
using System.Data;

using Codice.CM.Server;

using Codice.CM.Data.SqlServer;

using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class AzureBulkCopier : BulkCopier
    {
        internal AzureBulkCopier(DataConnection dataConn) : base(dataConn) {}

        protected override void InsertTable(
            CmConnection conn,
            DataTable tb,
            string tableName,
            System.Data.SqlClient.SqlBulkCopyOptions options,
            IOperationProgress progress)
        {
            SqlServerAzureCmCommand command = mDataConn.CreateCommand(
                conn, EnumCommandType.cmdNormal)
                    as SqlServerAzureCmCommand;
            // Starts as null so the finally block still runs ReleaseSqlBulkCopy, with null, when
            // CreateSqlBulkCopy throws.
            System.Data.SqlClient.SqlBulkCopy bulkCopy = null;

            try
            {
                bulkCopy = CreateSqlBulkCopy(
                    conn, command, tableName, options, progress);
                WriteToServer(bulkCopy, tb, progress);
                return;
            }
            catch (Exception ex)
            {
                LogError(ex);

                if (SqlServerAzureMaxDbSizeError.IsMaxSizeError(ex))
                    throw SqlServerAzureMaxDbSizeError.BuildMaxDbSizeCmException(
                        ex);

                throw;
            }
            finally
            {
                ReleaseSqlBulkCopy(bulkCopy);
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        void LogError(Exception ex)
        {
            mLog.ErrorFormat("BulkCopy. Error:{0} {1}{2}",
                ex.Message, Environment.NewLine, ex.StackTrace);

            Exception inner = ex;

            // Logs one extra line per nested exception, each pairing the outer message with that
            // level's message and stack trace; an exception with two nested levels produces three
            // log lines in all.
            while (inner.InnerException != null)
            {
                mLog.ErrorFormat("BulkCopy. FinalError:{0} InnerException:{1} {2}",
                    ex.Message, inner.InnerException.Message, inner.InnerException.StackTrace);
                inner = inner.InnerException;
            }
        }
    }
}

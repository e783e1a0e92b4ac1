/*
 * Each of the three execute paths runs the base Do... implementation and logs any failure through
 * the matching base logger. Errors that SqlServerAzureMaxDbSizeError classifies as the database
 * size limit are replaced by the exception it builds, and every other error is rethrown unchanged.
 */
using System;
using System.Data;

using Codice.Client.Common.Threading;
using Codice.CM.Server;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureCmCommand : CmCommand
    {
        internal SqlServerAzureCmCommand(
            CmConnection cmconn,
            EnumCommandType type,
            DataConnection dataConn)
            : base(
                cmconn,
                type,
                dataConn)
        {
        }

        /// <summary>
        /// ExecuteNonQuery is public while ExecuteReader and ExecuteScalar are internal, because an
        /// override keeps the accessibility of the member it overrides.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            try
            {
                return DoExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogExecuteNonQueryError(ex);

                if (SqlServerAzureMaxDbSizeError.IsMaxSizeError(ex))
                    throw SqlServerAzureMaxDbSizeError.BuildMaxDbSizeCmException(
                        ex);

                // A bare throw keeps the original stack trace, so errors that are not size errors
                // reach callers exactly as raised.
                throw;
            }
        }

        internal override IDataReader ExecuteReader()
        {
            try
            {
                return DoExecuteReader();
            }
            catch (Exception ex)
            {
                LogExecuteReaderError(ex);

                if (SqlServerAzureMaxDbSizeError.IsMaxSizeError(ex))
                    throw SqlServerAzureMaxDbSizeError.BuildMaxDbSizeCmException(
                        ex);

                throw;
            }
        }

        internal override object ExecuteScalar()
        {
            try
            {
                return DoExecuteScalar();
            }
            catch (Exception ex)
            {
                LogExecuteScalarError(ex);

                if (SqlServerAzureMaxDbSizeError.IsMaxSizeError(ex))
                    throw SqlServerAzureMaxDbSizeError.BuildMaxDbSizeCmException(
                        ex);

                throw;
            }
        }
    }
}

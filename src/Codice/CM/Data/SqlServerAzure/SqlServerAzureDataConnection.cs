/*
 * Adapts the SQL Server data connection to Azure SQL, where the base class's database names are
 * answered with schema names derived from the organization of the current call. Every connection
 * string, admin string, password and virtual-database check goes to the injected provider along
 * with that organization. Opening a connection retries, and a failure caused by the size limit
 * becomes a dedicated CmException. After each transaction usage update that finds the transaction
 * total has reached the threshold, every idle transaction connection gets a small query.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Collections;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Data.SqlServerAzure
{
    internal class SqlServerAzureDataConnection : Codice.CM.Data.SqlServer.SqlServerDataConnection
    {
        /// <summary>
        /// Fails with MISSING_ORGANIZATION when the call carries no organization (null or empty),
        /// because no schema name can be built without one. Otherwise the name is built from both
        /// the organization and repId.
        /// </summary>
        public override string GetRepositoryDatabaseName(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                throw new CmException(MISSING_ORG);

            return SqlServerAzureSchemaName.GetRepositorySchemaName(organization, repId);
        }

        /// <summary>
        /// Uses the same organization rule, but returns the schema that holds the repositories
        /// list.
        /// </summary>
        internal override string GetRepositoriesDatabaseName()
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                throw new CmException(MISSING_ORG);

            return SqlServerAzureSchemaName.GetRepositoriesSchemaName(organization);
        }

        /// <summary>
        /// Only the connection-string provider is checked for null. The attached-database updater
        /// may be null, and in that case NotifyAddedRepository, NotifyRemovedRepository and
        /// SetRepositoriesAsAttached return without doing anything.
        /// </summary>
        internal SqlServerAzureDataConnection(
            ConnectionConfig connConfig,
            ISqlServerAzureConnectionStringProvider connectionStringProvider,
            ISqlServerAzureAttachedVirtualDbUpdater attachedVirtualDbUpdater
        )
            : base(connConfig)
        {
            CmAssert.AssertForNullParams(new object[] {
                connectionStringProvider
            });

            mConnectionStringProvider = connectionStringProvider;
            mAttachedVirtualDbUpdater = attachedVirtualDbUpdater;
        }

        internal override bool IsModuleConversionNeeded
        {
            get { return false; }
        }

        /// <summary>
        /// Retries come from WithRetries. On the final failure the method logs the database name,
        /// then either throws the CmException built for the maximum-size error or rethrows the
        /// original exception with a bare throw, which keeps its stack trace.
        /// </summary>
        internal override void DoOpenConn(CmConnection cmconn)
        {
            try
            {
                OpenAzureSqlConnection.WithRetries(cmconn.Conn, mLog);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error opening connection for DB:'{0}'. Error:'{1}'",
                    cmconn.DatabaseName, ex.Message);

                if (SqlServerAzureMaxDbSizeError.IsMaxSizeError(ex))
                    throw SqlServerAzureMaxDbSizeError.BuildMaxDbSizeCmException(ex);

                throw;
            }
        }

        internal override CmCommand BuildCommand(
            CmConnection cmconn, EnumCommandType commandType)
        {
            return new SqlServerAzureCmCommand(cmconn, commandType, this);
        }

        /// <summary>
        /// Unlike the name methods, the methods from here through GetPassword make no organization
        /// check; whatever the context returns goes straight to the provider.
        /// </summary>
        internal override string GetAdminConnectionString(string databaseName)
        {
            return mConnectionStringProvider.GetAdminConnectionString(
                OrganizationContext.GetCurrentOrganization(), databaseName);
        }

        internal string GetAdminConnectionStringForCreation(string databaseName)
        {
            return mConnectionStringProvider.GetAdminConnectionStringForCreation(
                OrganizationContext.GetCurrentOrganization(), databaseName);
        }

        internal bool ExistsVirtualDatabase(string databaseName)
        {
            return mConnectionStringProvider.ExistsVirtualDatabase(
                OrganizationContext.GetCurrentOrganization(), databaseName);
        }

        internal override string GetConnectionString(string schemaName)
        {
            return mConnectionStringProvider.GetConnectionString(
                OrganizationContext.GetCurrentOrganization(), schemaName);
        }

        internal string GetPassword(string schemaName)
        {
            return mConnectionStringProvider.GetPassword(
                OrganizationContext.GetCurrentOrganization(), schemaName);
        }

        /// <summary>
        /// Gives a new name on each call: "tmp#" plus a GUID in N format, which is 32 hex digits
        /// with no dashes, so every name is 36 characters long.
        /// </summary>
        internal override string GetTmpTableName()
        {
            return TMP_SCHEMA_NAME + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Marks the new repository's schema as attached through the updater. The schema name comes
        /// from GetRepositoryDatabaseName, so the organization rule applies here too.
        /// </summary>
        internal void NotifyAddedRepository(RepId repId)
        {
            if (mAttachedVirtualDbUpdater == null)
                return;

            string repDatabaseName = GetRepositoryDatabaseName(repId);

            mAttachedVirtualDbUpdater.SetVirtualDbAsAttached(repDatabaseName);
        }

        /// <summary>
        /// The counterpart of NotifyAddedRepository: marks the same derived schema name as
        /// detached.
        /// </summary>
        internal void NotifyRemovedRepository(RepId repId)
        {
            if (mAttachedVirtualDbUpdater == null)
                return;

            string repDatabaseName = GetRepositoryDatabaseName(repId);

            mAttachedVirtualDbUpdater.SetVirtualDbAsDetached(repDatabaseName);
        }

        internal void SetRepositoriesAsAttached()
        {
            if (mAttachedVirtualDbUpdater == null)
                return;

            string repositoriesDatabaseName = GetRepositoriesDatabaseName();

            mAttachedVirtualDbUpdater.SetVirtualDbAsAttached(repositoriesDatabaseName);
        }

        /// <summary>
        /// Runs the base bookkeeping first. Connections are kept alive only once the transaction
        /// total reaches MIN_TRANSACTION_TIME_TO_KEEP_ALIVE; below that, nothing more happens.
        /// </summary>
        internal override void UpdateTransactionUsage()
        {
            base.UpdateTransactionUsage();

            if (mTransactionManager.GetTotalTransactionTime() < MIN_TRANSACTION_TIME_TO_KEEP_ALIVE)
                return;

            KeepTransactionConnectionsAlive();
        }

        /// <summary>
        /// Each connection is handled inside its own try, so a keep-alive that fails is logged as a
        /// warning and the remaining connections are still pinged. A null list means there is
        /// nothing to ping.
        /// </summary>
        void KeepTransactionConnectionsAlive()
        {
            IList<CmConnection> txConnections = mTransactionManager.GetTransactionConnections();

            if (txConnections == null)
                return;

            foreach (CmConnection conn in txConnections)
            {
                try
                {
                    KeepConnectionAlive(conn, this);
                }
                catch (Exception ex)
                {
                    mTransactionLog.WarnFormat(
                        "Keep alive connection for {0} fails. Error:{1}",
                        conn.DatabaseName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Pings a connection only when nothing else holds it. IsInUse is checked once to skip
        /// cheaply, then again after DenyUseConnection, because another user may take the
        /// connection between the two points. Once use is denied, no new use can start until
        /// AllowUseConnection runs in the inner finally. The outer finally releases the command
        /// whether or not the query ran.
        /// </summary>
        internal static void KeepConnectionAlive(
            CmConnection conn, DataConnection dataConn)
        {
            if (conn.IsInUse)
            {
                mTransactionLog.DebugFormat(
                    "Connection for {0} is in use. Keep alive is not needed.", conn.DatabaseName);
                return;
            }

            CmCommand cmd = dataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            cmd.CommandText = KEEP_ALIVE_QUERY;

            try
            {
                cmd.UsageUpdater.ResetUpdateTime();

                // nested try to assure AllowUseConnection
                try
                {
                    conn.DenyUseConnection();

                    if (conn.IsInUse)
                    {
                        mTransactionLog.DebugFormat(
                            "Connection for {0} is now in use. Keep alive is not needed.", conn.DatabaseName);
                        return;
                    }

                    dataConn.ExecuteNonQuery(conn, cmd);

                    mTransactionLog.DebugFormat(
                        "Keep alive connection for {0}", conn.DatabaseName);
                }
                finally
                {
                    conn.AllowUseConnection();
                }
            }
            finally
            {
                dataConn.ReleaseCommand(conn, cmd);
            }
        }

        const string MISSING_ORG = "MISSING_ORGANIZATION";
        /// <summary>
        /// Only the round trip matters; ExecuteNonQuery discards whatever rows the query selects.
        /// </summary>
        const string KEEP_ALIVE_QUERY = "SELECT iseidid FROM seid WHERE iseidid=-9999";
        /// <summary>
        /// 10 * 60 * 1000 = 600000, compared with GetTotalTransactionTime.
        /// </summary>
        const int MIN_TRANSACTION_TIME_TO_KEEP_ALIVE = 10 * 60 * 1000;
        const string TMP_SCHEMA_NAME = "tmp#";

        static readonly ILog mTransactionLog = LogManager.GetLogger("Transaction");

        ISqlServerAzureConnectionStringProvider mConnectionStringProvider;
        ISqlServerAzureAttachedVirtualDbUpdater mAttachedVirtualDbUpdater;
    }
}

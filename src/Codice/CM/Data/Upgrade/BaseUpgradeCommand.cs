/*
 * Base for one schema upgrade step. A subclass sets mTargetDatabaseVersion and implements a
 * repositories-level step and a per-repository step. The manager injects shared data objects
 * through Initialize before anything runs. The statement helpers get the connection for the chosen
 * database, run one non-query and release it, so each statement uses its own connection.
 */
using Codice.LogWrapper;


namespace Codice.CM.Data.Upgrade
{
    internal abstract class BaseUpgradeCommand
    {
        internal DataConnection mDataConn;
        internal IDataManager mDataManager;
        internal IDatabaseInfo mDatabaseInfo;
        internal int mTargetDatabaseVersion;

        protected SqlDataStore mSqlDataStore;
        protected SqlDataQuery mDataQuery;

        protected static readonly ILog mLog = 
            LogManager.GetLogger("DatabaseUpgrade");
        
        internal abstract bool UpgradeRepositories();

        internal abstract bool UpgradeRepository(Common.RepId repId);

        /// <summary>
        /// Strictly greater: with target 66, a database at 65 needs the step and one at 66 does
        /// not.
        /// </summary>
        internal bool IsNeeded(int databaseVersion)
        {
            return mTargetDatabaseVersion > databaseVersion;
        }

        internal void Initialize(
            DataConnection dataConn, 
            IDataManager dataManager, 
            IDatabaseInfo databaseInfo,
            SqlDataStore sqlDataStore,
            SqlDataQuery sqlDataQuery)
        {
            mDataConn = dataConn;
            mDataManager = dataManager;
            mDatabaseInfo = databaseInfo;

            mSqlDataStore = sqlDataStore;
            mDataQuery = sqlDataQuery;
        }

        /// <summary>
        /// Targets the repositories database; RepId.Invalid is passed because
        /// GetConnectionFromTargetDatabase ignores the id for that target.
        /// </summary>
        internal void ExecuteRepositoriesCommand(string commandText)
        {
            ExecuteCommand(Common.RepId.Invalid, commandText,
                EnumTargetDatabase.Repositories);
        }

        internal void ExecuteCommand(
            Common.RepId repId,
            string commandText,
            EnumTargetDatabase targetDatabase)
        {
            CmConnection conn = null;

            try
            {
                conn = GetConnectionFromTargetDatabase(
                    repId, targetDatabase);

                mDataConn.ExecuteNonQuery(conn, commandText);
            }
            finally
            {
                // Released in finally even when getting the connection or running the statement
                // throws, so conn can still be null here.
                mDataConn.ReleaseConnection(conn);
            }
        }

        internal void ExecuteRepositoryUpgradeSchemaCommand(
            Common.RepId repId, string commandText)
        {
            // Subclass statements that use the [MODULE] marker come through here; the text is
            // converted by ModuleQueryConverter for this repository and the connection's
            // ModuleSeparator before it runs.
            string commandModified = ModuleQueryConverter.ConvertPrefixedTable(
                repId, commandText, mDataConn.ModuleSeparator);

            ExecuteCommand(repId, commandModified,
                EnumTargetDatabase.Repository);
        }

        internal void TryExecuteRepositoryUpgradeSchemaCommand(
            Common.RepId repId, string commandText)
        {
            // Any exception is swallowed and logged as a warning with the unconverted text, so the
            // caller goes on with its next statement.
            try
            {
                ExecuteRepositoryUpgradeSchemaCommand(repId, commandText);
            }
            catch
            {
                mLog.WarnFormat("The upgrade command '{0}' failed for the rep_{1}",
                    commandText, repId);
            }
        }

        internal enum EnumTargetDatabase
        {
            Workspaces = 0,
            Repositories = 1,
            Repository = 2,
        }

        CmConnection GetConnectionFromTargetDatabase(
            Common.RepId repId, EnumTargetDatabase targetDatabase)
        {
            switch (targetDatabase)
            {
                case EnumTargetDatabase.Workspaces:
                    return mDataConn.GetWorkspacesConnection();

                case EnumTargetDatabase.Repositories:
                    return mDataConn.GetRepositoriesConnection();

                case EnumTargetDatabase.Repository:
                    return mDataConn.GetRepositoryConnection(repId);
            }
            // Reached only for values outside the three enum members; ExecuteCommand then passes a
            // null connection on.
            return null;
        }
    }
}

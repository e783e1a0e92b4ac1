/*
 * Defines the SQL Server schema upgrade steps and registers them with one manager. Each step sets
 * its target version in its constructor and overrides two hooks: UpgradeRepositories for the
 * shared repository table and UpgradeRepository for per-repository schema. A hook with no work
 * simply returns true. Each hook that does work enables long-transaction keep-alive first,
 * restores it in a finally block, and logs and rethrows any exception.
 */
using System;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.SqlServer.Upgrade
{
    /// <summary>
    /// Per-repository step only: it adds two columns to aclentry and leaves the repository table
    /// alone.
    /// </summary>
    internal class SqlServerUpgrade53To54 : BaseUpgradeCommand
    {
        #region Constructors and Destructors

        internal SqlServerUpgrade53To54()
        {
            mTargetDatabaseVersion = 54;
        }

        #endregion

        #region Internal Methods

        internal override bool UpgradeRepositories()
        {
            // Changes in this upgrade don't affect repository table
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                // Keep-alive is enabled before any statement runs, and the finally block restores
                // it whether the step succeeds or throws.
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat(
                    "Upgrading Repository {0} from version 53 to version 54. " +
                    "Adding ioverridegranted and ioverridedenied fields in aclentry table.",
                    repId);

                // Both columns are added without NOT NULL or a default, so existing aclentry rows
                // get NULL in each.
                ExecuteCommand(repId,
                    "ALTER TABLE aclentry ADD ioverridegranted INT",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(repId,
                    "ALTER TABLE aclentry ADD ioverridedenied INT",
                    EnumTargetDatabase.Repository);

                mLog.InfoFormat("Done migrating SqlServer Repository {0} from 53 to 54", repId);

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository " + repId.ToString() +
                    " from version 53 to version 54.", e.Message);
                // A bare throw keeps the original stack trace, so the caller sees the failure and
                // not a false result.
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
        #endregion
    }

    /// <summary>
    /// Per-repository step that creates the securedpath and securedpathbranchentry tables.
    /// </summary>
    internal class SqlServerUpgrade55To57 : BaseUpgradeCommand
    {
        #region Constructors and Destructors

        internal SqlServerUpgrade55To57()
        {
            mTargetDatabaseVersion = 57;
        }

        #endregion

        #region Internal Methods

        internal override bool UpgradeRepositories()
        {
            // Changes in this upgrade don't affect repository table
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat("Upgrading SqlServer repository {0} from version 55 to version 57. " +
                    "Creating tables securedpath and securedpathbranchentry", repId);

                // Each table is created first and then given its primary key in a separate ALTER.
                // The key columns are NOT NULL because SQL Server requires that for primary key
                // columns.
                ExecuteCommand(repId,
                    "CREATE TABLE securedpath (" +
                    "    iobjid BIGINT NOT NULL," +
                    "    spath NVARCHAR (1000)," +
                    "    stag NVARCHAR (1000))",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(repId,
                    "ALTER TABLE securedpath ADD CONSTRAINT " +
                    "PK_securedpath PRIMARY KEY (iobjid)",
                    EnumTargetDatabase.Repository);

                // fidsecuredpath and fidbranch are plain nullable BIGINT columns, and no foreign
                // key constraint is declared on them.
                ExecuteCommand(repId,
                    "CREATE TABLE securedpathbranchentry (" +
                    "    ibranchentryid BIGINT NOT NULL," +
                    "    fidsecuredpath BIGINT," +
                    "    fidbranch BIGINT)",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(repId,
                    "ALTER TABLE securedpathbranchentry ADD CONSTRAINT " +
                    "PK_securedpathbranchentry PRIMARY KEY (ibranchentryid)",
                    EnumTargetDatabase.Repository);

                mLog.InfoFormat("Done upgrading SqlServer repository {0} from 55 to 57!", repId);

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository " + repId.ToString() +
                    " from version 55 to version 57.", e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
        #endregion
    }

    /// <summary>
    /// Per-repository step that creates the revisionmerge table with its key and indexes. Its ids
    /// are INT, while securedpath uses BIGINT.
    /// </summary>
    internal class SqlServerUpgrade59To60 : BaseUpgradeCommand
    {
        #region Constructors and Destructors

        internal SqlServerUpgrade59To60()
        {
            mTargetDatabaseVersion = 60;
        }

        #endregion

        #region Internal Methods

        internal override bool UpgradeRepositories()
        {
            // Changes in this upgrade don't affect repository table
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat("Upgrading SqlServer repository {0} from version 59 to version 60. " +
                    "Creating table revisionmerge", repId);

                ExecuteCommand(repId,
                    "CREATE TABLE revisionmerge (" +
                    "    iobjid INT NOT NULL," +
                    "    fidsourcerevision INT," +
                    "    fiddestinationrevision INT," +
                    "    itype SMALLINT," +
                    "    fiddestinationchangeset INT," +
                    "    fidlinkrealization INT)",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(repId,
                    "ALTER TABLE revisionmerge ADD CONSTRAINT " +
                    "PK_revisionmerge PRIMARY KEY (iobjid)",
                    EnumTargetDatabase.Repository);

                // Three secondary indexes cover link realization, destination changeset and
                // destination revision. fidsourcerevision gets no index.
                ExecuteCommand(repId,
                    "CREATE INDEX REVISIONMERGE_FIDLINKREAL ON revisionmerge (fidlinkrealization)",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(repId,
                    "CREATE INDEX REVISIONMERGE_FIDDSTCSET ON revisionmerge (fiddestinationchangeset)",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(repId,
                    "CREATE INDEX REVISIONMERGE_FIDDSTREV ON revisionmerge (fiddestinationrevision)",
                    EnumTargetDatabase.Repository);

                mLog.InfoFormat("Done upgrading SqlServer repository {0} from 59 to 60!", repId);

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository " + repId.ToString() +
                    " from version 59 to version 60.", e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
        #endregion
    }

    /// <summary>
    /// Step that changes only the shared repository table, adding imoduleid and scomment and
    /// widening the primary key.
    /// </summary>
    internal class SqlServerUpgrade60To63 : BaseUpgradeCommand
    {
        #region Constructors and Destructors

        internal SqlServerUpgrade60To63()
        {
            mTargetDatabaseVersion = 63;
        }

        #endregion

        #region Internal Methods

        internal override bool UpgradeRepositories()
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.Info("Upgrading SqlServer repositories from version 60 to version 63. " +
                          "Adding modules support.");

                // The old primary key is dropped first, because it is rebuilt over both iobjid and
                // imoduleid once imoduleid exists and is NOT NULL.
                ExecuteRepositoriesCommand("ALTER TABLE repository DROP CONSTRAINT PK_repository");
                ExecuteRepositoriesCommand("ALTER TABLE repository ADD imoduleid INT");

                // The cast throws InvalidCastException if mDataManager is not a
                // SqlServerDataManager. scomment gets the collation this call reports.
                string sCollation = ((SqlServerDataManager)mDataManager).ObtainColumnCollation();

                ExecuteRepositoriesCommand(string.Format(
                    "ALTER TABLE repository ADD scomment NVARCHAR (1000) COLLATE {0}", sCollation));
                // Existing rows are filled with 0 before the column becomes NOT NULL, because SQL
                // Server rejects that ALTER COLUMN while any row holds NULL.
                ExecuteRepositoriesCommand("UPDATE repository SET imoduleid = 0");
                ExecuteRepositoriesCommand("ALTER TABLE repository ALTER COLUMN imoduleid INT NOT NULL");
                // Every existing row now has imoduleid 0, so this constraint succeeds only if
                // iobjid values are distinct among the current rows.
                ExecuteRepositoriesCommand(
                    "ALTER TABLE repository ADD CONSTRAINT PK_repository PRIMARY KEY ( iobjid , imoduleid )");

                mLog.Info("Done upgrading SqlServer repositories table from 60 to 63");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repositories table from version 60 to version 63.", e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }

        /// <summary>
        /// Module support changes only the shared repository table, so there is nothing to do per
        /// repository.
        /// </summary>
        internal override bool UpgradeRepository(RepId repId)
        {
            return true;
        }
        #endregion
    }

    /// <summary>
    /// Step that adds fidparentmodule to the shared repository table. There is no per-repository
    /// work.
    /// </summary>
    internal class SqlServerUpgrade63To65 : BaseUpgradeCommand
    {
        #region Constructors and Destructors

        internal SqlServerUpgrade63To65()
        {
            mTargetDatabaseVersion = 65;
        }

        #endregion

        #region Internal Methods

        internal override bool UpgradeRepositories()
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.Info("Upgrading SqlServer repositories from version 63 to version 65. " +
                    "Adding multi-level submodule support.");

                // This follows the same add, fill with 0, then NOT NULL order as the 60-to-63
                // step, so existing repositories end up with fidparentmodule 0.
                ExecuteRepositoriesCommand("ALTER TABLE repository ADD fidparentmodule INT");
                ExecuteRepositoriesCommand("UPDATE repository SET fidparentmodule = 0");
                ExecuteRepositoriesCommand("ALTER TABLE repository ALTER COLUMN fidparentmodule INT NOT NULL");

                mLog.Info("Done upgrading SqlServer repositories table from 63 to 65");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repositories table from version 63 to version 65.", e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            return true;
        }
        #endregion
    }

    /// <summary>
    /// Per-repository step that creates the reviewuser, reviewprogress and reviewprogressdetail
    /// tables, runs the assignee upgrade, and then reshapes the review and reviewcomment tables.
    /// </summary>
    internal class SqlServerUpgrade65To66 : BaseUpgradeCommand
    {
        #region Constructors and Destructors

        internal SqlServerUpgrade65To66()
        {
            mTargetDatabaseVersion = 66;
        }

        #endregion

        #region Internal Methods

        internal override bool UpgradeRepositories()
        {
            // Changes in this upgrade don't affect repository table
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat("Upgrading SqlServer repository {0} from version 65 to version 66. " +
                    "Upgrading to new code review model.", repId);

                // Unlike the earlier steps, these statements go through
                // ExecuteRepositoryUpgradeSchemaCommand and name their tables with a [MODULE]
                // prefix.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]reviewuser ( " +
                    " iobjid INT NOT NULL, " +
                    " fidreview INT NOT NULL, " +
                    " fiduser INT NOT NULL, " +
                    " itype SMALLINT NOT NULL, " +
                    " istatus SMALLINT)");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewuser ADD CONSTRAINT PK_reviewuser PRIMARY KEY (iobjid)");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX reviewuser_fidreview ON [MODULE]reviewuser(fidreview)");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX reviewuser_fiduser ON [MODULE]reviewuser(fiduser)");

                // Fetched once and reused for each CHAR column created or added in this step. The
                // cast throws if mDataManager is not a SqlServerDataManager.
                string sCollation = ((SqlServerDataManager)mDataManager).ObtainColumnCollation();

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    string.Format(
                        "CREATE TABLE [MODULE]reviewprogress ( " +
                        " iobjid INT NOT NULL, " +
                        " fidreview INT NOT NULL, " +
                        " fiduser INT NOT NULL, " +
                        " dtimestamp DATETIME NOT NULL, " +
                        " fidchangeset INT, " +
                        " spending CHAR(1) COLLATE {0})", sCollation));
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewprogress ADD CONSTRAINT PK_reviewprogress PRIMARY KEY (iobjid)");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX reviewprogress_fidreview ON [MODULE]reviewprogress(fidreview)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    string.Format(
                        "CREATE TABLE [MODULE]reviewprogressdetail ( " +
                        " iobjid INT NOT NULL, " +
                        " fidreview INT NOT NULL, " +
                        " dtimestamp DATETIME NOT NULL, " +
                        " fidrevision INT, " +
                        " spending CHAR(1) COLLATE {0} " +
                        " )", sCollation));
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewprogressdetail ADD CONSTRAINT PK_reviewprogressdetail PRIMARY KEY (iobjid)");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX reviewprogressdetail_fidreview ON [MODULE]reviewprogressdetail(fidreview)");

                // Runs after reviewuser is created and before review.fidassignee is dropped, so
                // both the table and the column still exist when it runs.
                Upgrade65To66UpgradeReviewAssignee.Upgrade(
                    repId, mDataConn, mDataQuery);

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    string.Format(
                    "ALTER TABLE [MODULE]review ADD slockedreviewers CHAR(1) COLLATE {0}", sCollation));
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    string.Format(
                    "ALTER TABLE [MODULE]review ADD slockeddevelopers CHAR(1) COLLATE {0}", sCollation));
                // This is the only statement in the step issued through the Try variant.
                TryExecuteRepositoryUpgradeSchemaCommand(repId, "ALTER TABLE [MODULE]review DROP COLUMN fidassignee");
                // The four reviewcomment columns are nullable, so existing comments get NULL in
                // each.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment ADD fidchangeset INT");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment ADD fidparentcomment INT");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment ADD itype SMALLINT");
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment ADD fidappliedinchangeset INT");
                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository " + repId.ToString() +
                    " from version 65 to version 66.", e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
        #endregion
    }

    internal class SqlServerUpgradeManager : BaseUpgradeManager
    {
        #region Constructors and Destructors

        internal SqlServerUpgradeManager()
        {
            // Steps are added in ascending target version: 54, 57, 60, 63, 65 and 66.
            mCommandList.Add(new SqlServerUpgrade53To54());
            mCommandList.Add(new SqlServerUpgrade55To57());
            mCommandList.Add(new SqlServerUpgrade59To60());
            mCommandList.Add(new SqlServerUpgrade60To63());
            mCommandList.Add(new SqlServerUpgrade63To65());
            mCommandList.Add(new SqlServerUpgrade65To66());
        }

        #endregion
    }
}

/*
 * Brings one MySQL repository's schema from version 65 to 66 for a new review model. It creates
 * the reviewuser, reviewprogress and reviewprogressdetail tables with their keys and indexes, then
 * hands data migration to Upgrade65To66UpgradeReviewAssignee. After that it adds lock columns to
 * review, drops review.fidassignee and adds four columns to reviewcomment. Each statement goes
 * through ExecuteRepositoryUpgradeSchemaCommand, so its [MODULE] markers are converted for the
 * repository and it runs on its own repository connection. The repositories-level step does
 * nothing.
 */
using System;

using Codice.LogWrapper;

using Codice.CM.Data.Upgrade;
using Codice.CM.Common;

namespace Codice.CM.Data.MySql.Upgrade
{
    /// <summary>
    /// Target 66 makes BaseUpgradeManager run this command for any database whose recorded version
    /// is below 66, and record 66 once it returns.
    /// </summary>
    internal class MySqlUpgrade65To66 : BaseUpgradeCommand
    {
        internal MySqlUpgrade65To66()
        {
            mTargetDatabaseVersion = 66;
        }

        /// <summary>
        /// Nothing changes in the repositories database; RunRepositoriesUpgrade still records
        /// version 66 there after this returns.
        /// </summary>
        internal override bool UpgradeRepositories()
        {
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                // Raised for the whole sequence and restored in the finally block, whether the
                // steps succeed or throw.
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat(
                    "Upgrading Mysql repository {0} from version 65 to version 66. " +
                    "Upgrading to new code review model.", repId);

                // Each table is created before its primary key and indexes, since every ALTER and
                // CREATE INDEX below names a table created just above it.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]reviewuser ( " +
                    " iobjid BIGINT NOT NULL, " +
                    " fidreview BIGINT NOT NULL, " +
                    " fiduser BIGINT NOT NULL, " +
                    " itype SMALLINT NOT NULL, " +
                    " istatus SMALLINT )");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewuser " +
                    "ADD CONSTRAINT [MODULE]PK_reviewuser PRIMARY KEY (iobjid)" );

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]reviewuser_fidreview " +
                    "ON [MODULE]reviewuser(fidreview)" );

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]reviewuser_fiduser " +
                    "ON [MODULE]reviewuser(fiduser)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]reviewprogress ( " +
                    " iobjid BIGINT NOT NULL, " +
                    " fidreview BIGINT NOT NULL, " +
                    " fiduser BIGINT NOT NULL, " +
                    " dtimestamp DATETIME NOT NULL, " +
                    " fidchangeset BIGINT, " +
                    " spending CHAR(1) COLLATE ucs2_bin )");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewprogress " +
                    "ADD CONSTRAINT [MODULE]PK_reviewprogress PRIMARY KEY (iobjid)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]reviewprogress_fidreview " +
                    "ON [MODULE]reviewprogress(fidreview)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]reviewprogressdetail ( " +
                    " iobjid BIGINT NOT NULL, " +
                    " fidreview BIGINT NOT NULL, " +
                    " dtimestamp DATETIME NOT NULL, " +
                    " fidrevision BIGINT, " +
                    " spending CHAR(1) COLLATE ucs2_bin)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewprogressdetail " +
                    "ADD CONSTRAINT [MODULE]PK_reviewprogressdetail PRIMARY KEY (iobjid)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]reviewprogressdetail_fidreview " +
                    "ON [MODULE]reviewprogressdetail(fidreview)");

                // Runs once the new review tables exist and before fidassignee is dropped from
                // review, using this command's connection and query objects.
                Upgrade65To66UpgradeReviewAssignee.Upgrade(repId, mDataConn, mDataQuery);

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]review " +
                    "ADD slockedreviewers CHAR(1) COLLATE ucs2_bin");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]review " +
                    "ADD slockeddevelopers CHAR(1) COLLATE ucs2_bin");

                // This is the only step allowed to fail: an error is logged as a warning and the
                // reviewcomment columns are still added.
                TryExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]review " +
                    "DROP COLUMN fidassignee");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment " +
                    "ADD fidchangeset BIGINT");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment " +
                    "ADD fidparentcomment BIGINT");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment " +
                    "ADD itype SMALLINT");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]reviewcomment " +
                    "ADD fidappliedinchangeset BIGINT");

                return true;
            }
            catch (Exception e)
            {
                // The exception is rethrown, so RunRepositoryUpgrade never records version 66 for
                // this repository; this method does not undo statements that already ran.
                mLog.ErrorFormat("Error upgrading repository " + repId.ToString() +
                    " from version 65 to version 66.", e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
    }
}

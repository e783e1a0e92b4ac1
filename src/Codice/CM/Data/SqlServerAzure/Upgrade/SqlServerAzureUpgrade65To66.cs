/*
 * Upgrade step to version 66 that moves each repository to a new review model. It creates
 * reviewuser, reviewprogress and reviewprogressdetail, each keyed on iobjid and indexed on
 * fidreview, with reviewuser also indexed on fiduser; runs Upgrade65To66UpgradeReviewAssignee;
 * adds two locking flags to review and drops its fidassignee column; and adds changeset,
 * parent-comment, type and applied-changeset columns to reviewcomment. Keep-alive is restored in
 * finally and errors are rethrown.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.SqlServer;
using Codice.CM.Data.Upgrade;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure.Upgrade
{
    internal class SqlServerAzureUpgrade65To66 : BaseUpgradeCommand
    {
        internal SqlServerAzureUpgrade65To66()
        {
            mTargetDatabaseVersion = 66;
        }

        internal override bool UpgradeRepositories()
        {
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat(
                        "Upgrading SqlServerAzure repository {0} from version 65 to version 66. " +
                        "Upgrading to new code review model.",
                        repId);

                // Each table is created first, then its primary key, then its indexes; the later
                // statements refer to the table and would fail if reordered ahead of it.
                ExecuteRepositoryUpgradeSchemaCommand(
                        repId,
                        @"CREATE TABLE reviewuser (
                                iobjid INT NOT NULL,
                                fidreview INT NOT NULL,
                                fiduser INT NOT NULL,
                                itype SMALLINT NOT NULL,
                                istatus SMALLINT
                        )");

                ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"ALTER TABLE
						reviewuser
					 ADD CONSTRAINT
						PK_reviewuser
					 PRIMARY KEY
						(iobjid)");

                ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"CREATE INDEX
						reviewuser_fidreview
					 ON
						reviewuser(fidreview)");

				ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"CREATE INDEX
						reviewuser_fiduser
					 ON
						reviewuser(fiduser)");

                // This value fills every COLLATE placeholder below, so all new text columns share
                // one collation.
                string columnCollation =
                        ((SqlServerAzureDataManager)mDataManager).ObtainColumnCollation();

                ExecuteRepositoryUpgradeSchemaCommand(
                        repId,
                        string.Format(@"CREATE TABLE reviewprogress (
                                            iobjid INT NOT NULL,
                                            fidreview INT NOT NULL,
                                            fiduser INT NOT NULL,
                                            dtimestamp DATETIME NOT NULL,
                                            fidchangeset INT,
                                            spending CHAR(1) COLLATE {0}
                                        )",
                                        columnCollation));

                ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"ALTER TABLE
						reviewprogress
					 ADD CONSTRAINT
						PK_reviewprogress
					 PRIMARY KEY
						(iobjid)");

                ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"CREATE INDEX
						reviewprogress_fidreview
					 ON
						reviewprogress(fidreview)");

                // Like reviewprogress but tracking revisions instead of users and changesets.
                ExecuteRepositoryUpgradeSchemaCommand(
                        repId,
                        string.Format(@"CREATE TABLE reviewprogressdetail (
                                            iobjid INT NOT NULL,
                                            fidreview INT NOT NULL,
                                            dtimestamp DATETIME NOT NULL,
                                            fidrevision INT,
                                            spending CHAR(1) COLLATE {0}
                                        )",
                                        columnCollation));

                ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"ALTER TABLE
						reviewprogressdetail
					 ADD CONSTRAINT
						PK_reviewprogressdetail
					 PRIMARY KEY
						(iobjid)");

                ExecuteRepositoryUpgradeSchemaCommand(
					repId,
					@"CREATE INDEX
						reviewprogressdetail_fidreview
					 ON
						reviewprogressdetail(fidreview)");

                // Runs after the new review tables exist and before fidassignee is dropped below;
                // keep that order when moving statements.
                Upgrade65To66UpgradeReviewAssignee.Upgrade(
                        repId, mDataConn, mDataQuery);

                // Both flags are CHAR(1) with the shared collation.
                ExecuteRepositoryUpgradeSchemaCommand(
                        repId,
                        string.Format("ALTER TABLE review ADD slockedreviewers CHAR(1) COLLATE {0}",
                            columnCollation));

                ExecuteRepositoryUpgradeSchemaCommand(
                        repId,
                        string.Format("ALTER TABLE review ADD slockeddevelopers CHAR(1) COLLATE {0}",
                            columnCollation));

                // The only statement here sent through the Try variant rather than
                // ExecuteRepositoryUpgradeSchemaCommand.
                TryExecuteRepositoryUpgradeSchemaCommand(
                        repId, "ALTER TABLE review DROP COLUMN fidassignee");

                // The four reviewcomment columns are added without NOT NULL, so existing comment
                // rows need no values for them.
                ExecuteRepositoryUpgradeSchemaCommand(
                        repId, "ALTER TABLE reviewcomment ADD fidchangeset INT");

                ExecuteRepositoryUpgradeSchemaCommand(
                        repId, "ALTER TABLE reviewcomment ADD fidparentcomment INT");

                ExecuteRepositoryUpgradeSchemaCommand(
                        repId, "ALTER TABLE reviewcomment ADD itype SMALLINT");

                ExecuteRepositoryUpgradeSchemaCommand(
                        repId, "ALTER TABLE reviewcomment ADD fidappliedinchangeset INT");

                // Unlike the other upgrade steps, no completion message is logged here.
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error upgrading repository " +
                        repId.ToString() + " from version 65 to" +
                        " version 66. {0}", ex.Message);

                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
    }
}

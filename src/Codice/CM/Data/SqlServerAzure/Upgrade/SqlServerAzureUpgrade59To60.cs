/*
 * Upgrade step to database version 60: the repositories database is untouched and each repository
 * gets a revisionmerge table, keyed on iobjid and indexed on its link-realization,
 * destination-changeset and destination-revision columns. The long-transaction keep-alive is set
 * first and restored in finally, on success or failure; errors are logged and rethrown to the
 * caller.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.SqlServerAzure;
using Codice.CM.Data.Upgrade;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure.Upgrade
{
    internal class SqlServerAzureUpgrade59To60 : BaseUpgradeCommand
    {
        internal SqlServerAzureUpgrade59To60()
        {
            mTargetDatabaseVersion = 60;
        }

        internal override bool UpgradeRepositories()
        {
            // Nothing changes at repositories level for this version, so it reports success.
            return true;
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat(
                    "Upgrading SqlServerAzure repository {0} from version 59 to version 60. " +
                    "Creating table revisionmerge",
                    repId);

                // Statements run in order: the table must exist before the constraint and indexes
                // that refer to it.
                ExecuteCommand(
                    repId,
                    @"CREATE TABLE revisionmerge (
                            iobjid BIGINT NOT NULL,
                            fidsourcerevision BIGINT,
                            fiddestinationrevision BIGINT,
                            itype SMALLINT,
                            fiddestinationchangeset BIGINT,
                            fidlinkrealization BIGINT)",
                    EnumTargetDatabase.Repository);

                // The key is added as a separately named constraint, PK_revisionmerge, giving it a
                // fixed name.
                ExecuteCommand(
                    repId,
                    @"ALTER TABLE
                            revisionmerge
                      ADD CONSTRAINT
                            PK_revisionmerge
                      PRIMARY KEY
                            (iobjid)",
                    EnumTargetDatabase.Repository);

                // Each index is on one of the foreign-id columns of revisionmerge.
                ExecuteCommand(
                    repId,
                    @"CREATE INDEX
                            REVISIONMERGE_FIDLINKREAL
                      ON
                            revisionmerge (fidlinkrealization)",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(
                    repId,
                    @"CREATE INDEX
                            REVISIONMERGE_FIDDSTCSET
                      ON
                            revisionmerge (fiddestinationchangeset)",
                    EnumTargetDatabase.Repository);

                ExecuteCommand(
                    repId,
                    @"CREATE INDEX
                            REVISIONMERGE_FIDDSTREV
                      ON
                            revisionmerge (fiddestinationrevision)",
                    EnumTargetDatabase.Repository);

                mLog.InfoFormat(
                    "Done upgrading SqlServerAzure repository {0} from" +
                    " 59 to 60!", repId);

                return true;
            }
            catch (Exception ex)
            {
                // Logs only the message; the original exception, stack included, reaches the
                // caller through throw.
                mLog.ErrorFormat("Error upgrading repository " +
                    repId.ToString() + " from version 59 to" +
                    " version 60. {0}", ex.Message);

                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
    }
}

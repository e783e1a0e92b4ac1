/*
 * Creates the revisionmerge table with its primary key and three indexes in one repository, one
 * command at a time. The long-transaction keep-alive is set for the duration and restored in the
 * finally block whatever the outcome. The repositories database is left unchanged, and errors are
 * logged with the repository id and rethrown.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.MySql.Upgrade
{
    /// <summary>
    /// The result matches the revisionmerge table and indexes in Repository.Sql. Index names carry
    /// [MODULE] here and are bare there, which causes no clash because MySQL index names need only
    /// be unique within their table.
    /// </summary>
    internal class MySqlUpgrade59To60 : BaseUpgradeCommand
    {
        internal MySqlUpgrade59To60()
        {
            mTargetDatabaseVersion = 60;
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
                    "Upgrading Mysql repository {0} from version 59 to version 60. " +
                    "Creating table revisionmerge", repId);

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]revisionmerge ( " +
                    " iobjid BIGINT NOT NULL, " +
                    " fidsourcerevision BIGINT, " +
                    " fiddestinationrevision BIGINT, " +
                    " itype SMALLINT, " +
                    " fiddestinationchangeset BIGINT, " +
                    " fidlinkrealization BIGINT )");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]revisionmerge " +
                    "ADD CONSTRAINT [MODULE]PK_revisionmerge PRIMARY KEY (iobjid)");

                // The indexes come after the table and key, so each CREATE INDEX finds its table.
                // They cover lookups by link realization, destination changeset and destination
                // revision.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]REVISIONMERGE_FIDLINKREAL " +
                    "ON [MODULE]revisionmerge (fidlinkrealization)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]REVISIONMERGE_FIDDSTCSET " +
                    "ON [MODULE]revisionmerge (fiddestinationchangeset)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE INDEX [MODULE]REVISIONMERGE_FIDDSTREV " +
                    "ON [MODULE]revisionmerge (fiddestinationrevision)");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository {0} from version 59 to version 60. {1}",
                    repId, e.Message);
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
    }
}

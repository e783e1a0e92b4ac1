/*
 * Upgrades the MySQL repository table from database version 60 to 63 in one pass, while the
 * per-repository step does nothing. UpgradeRepositories runs its statements in order: it drops the
 * key, adds imoduleid and scomment, sets imoduleid to 0, makes it NOT NULL, then keys the table on
 * (iobjid, imoduleid). The long-transaction keep-alive is set first and restored in finally,
 * whether the statements succeed or throw.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.MySql.Upgrade
{
    /// <summary>
    /// Turns the repository table key into the pair (iobjid, imoduleid) so one repository id can
    /// hold several modules. Nothing changes per repository.
    /// </summary>
    internal class MySqlUpgrade60To63 : BaseUpgradeCommand
    {
        internal MySqlUpgrade60To63()
        {
            mTargetDatabaseVersion = 63;
        }

        internal override bool UpgradeRepositories()
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.Info("Upgrading Mysql repositories from version 60 to version 63. " +
                    "Adding modules support.");

                // Existing rows get module 0 before the column becomes part of the key.
                ExecuteRepositoriesCommand("ALTER TABLE repository DROP PRIMARY KEY");
                ExecuteRepositoriesCommand("ALTER TABLE repository ADD imoduleid INT");
                ExecuteRepositoriesCommand(
                    "ALTER TABLE repository ADD scomment VARCHAR(1000) COLLATE ucs2_bin");
                ExecuteRepositoriesCommand("UPDATE repository SET imoduleid = 0");
                // This runs only after the UPDATE, so no existing row still holds null when the
                // constraint applies. A primary key column must be non-null.
                ExecuteRepositoriesCommand(
                    "ALTER TABLE repository MODIFY imoduleid INT NOT NULL");
                ExecuteRepositoriesCommand(
                    "ALTER TABLE repository ADD CONSTRAINT PK_repository PRIMARY KEY (iobjid, imoduleid)");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error upgrading repositories table from version 60 to version 63. {0}",
                    e.Message);
                // A bare throw keeps the original stack trace for the caller after the error is
                // logged.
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
    }
}

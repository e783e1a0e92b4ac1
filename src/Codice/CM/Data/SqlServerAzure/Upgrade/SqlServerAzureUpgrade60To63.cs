/*
 * Upgrade step to version 63 that adds module support to the repositories table by rebuilding it.
 * A new_repository table with an imoduleid column and a composite key on (iobjid, imoduleid) is
 * created, filled from repository, and swapped in under the old table and key names. Repository
 * databases are not changed, and keep-alive is restored in finally.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.SqlServer;
using Codice.CM.Data.Upgrade;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure.Upgrade
{
    internal class SqlServerAzureUpgrade60To63 : BaseUpgradeCommand
    {
        internal SqlServerAzureUpgrade60To63()
        {
            mTargetDatabaseVersion = 63;
        }

        internal override bool UpgradeRepositories()
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.Info("Upgrading SqlServerAzure repositories from version 60 to version 63. " +
                    "Adding modules support.");

                // ObtainColumnCollation supplies the COLLATE value used for both text columns
                // below.
                var columnCollation = ((SqlServerDataManager)mDataManager).ObtainColumnCollation();

                /*
                    0 is not a valid repository id so use 0 as the default module -- the "main"
                 */
                ExecuteRepositoriesCommand(string.Format(
                    @"CREATE TABLE new_repository
                      (
                           iobjid INT NOT NULL,
                           imoduleid INT NOT NULL,
                           sname NVARCHAR (100) COLLATE {0},
                           fidowner INT,
                           iguidhigh BIGINT,
                           iguidlow BIGINT,
                           scomment NVARCHAR (1000) COLLATE {0}
                      )",
                      columnCollation));

                ExecuteRepositoriesCommand(
                    @"ALTER TABLE new_repository ADD CONSTRAINT PK_new_repository
                      PRIMARY KEY (iobjid, imoduleid)");

                // Every existing repository becomes module 0 of itself; scomment is not copied, so
                // it starts as NULL in every migrated row.
                ExecuteRepositoriesCommand(
                    @"INSERT INTO new_repository
                        (iobjid, imoduleid, sname, fidowner, iguidhigh, iguidlow)
                      SELECT r.iobjid, 0, sname, fidowner, iguidhigh, iguidlow
                      FROM repository r");

                // The old table must be dropped before the rename, since sp_rename cannot take a
                // name still in use; the key is renamed too so it keeps the PK_repository name.
                ExecuteRepositoriesCommand("DROP TABLE repository");
                ExecuteRepositoriesCommand("sp_rename new_repository, repository");
                ExecuteRepositoriesCommand("sp_rename PK_new_repository, PK_repository");

                mLog.Info("Done upgrading SqlServerAzure repositories table from 60 to 63");

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error upgrading repositories table from" +
                    " version 60 to version 63. {0}", ex.Message);

                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }

        internal override bool UpgradeRepository(RepId repId)
        {
            // Repository databases need no change for this version.
            return true;
        }
    }
}

/*
 * Upgrade step to version 65 that adds multi-level submodule support by rebuilding the
 * repositories table with a fidparentmodule column. The new table keeps the (iobjid, imoduleid)
 * key, is filled from repository, then replaces it under the old table and key names. Repository
 * databases are not changed, and keep-alive is restored in finally.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.SqlServer;
using Codice.CM.Data.Upgrade;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure.Upgrade
{
    internal class SqlServerAzureUpgrade63To65 : BaseUpgradeCommand
    {
        internal SqlServerAzureUpgrade63To65()
        {
            mTargetDatabaseVersion = 65;
        }

        internal override bool UpgradeRepositories()
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.Info("Upgrading SqlServerAzure repositories from version 63 to version 65. " +
                    "Adding multi-level submodule support.");

                // The same collation value fills both COLLATE placeholders in the new table.
                var columnCollation = ((SqlServerDataManager)mDataManager).ObtainColumnCollation();

                ExecuteRepositoriesCommand(string.Format(
                    @"CREATE TABLE new_repository
                      (
                         iobjid INT NOT NULL,
                         imoduleid INT NOT NULL,
                         fidparentmodule INT NOT NULL,
                         sname NVARCHAR (100) COLLATE {0},
                         fidowner INT,
                         iguidhigh BIGINT,
                         iguidlow BIGINT,
                         scomment NVARCHAR (1000) COLLATE {0}
                      )",
                      columnCollation));

                // The key stays (iobjid, imoduleid); fidparentmodule is NOT NULL, so the copy
                // below must supply it.
                ExecuteRepositoriesCommand(
                    @"ALTER TABLE new_repository ADD CONSTRAINT PK_new_repository
                      PRIMARY KEY (iobjid, imoduleid)");

                // Existing rows get parent module 0; scomment is copied as is.
                ExecuteRepositoriesCommand(
                    @"INSERT INTO new_repository
                        (iobjid, imoduleid, fidparentmodule, sname, fidowner, iguidhigh, iguidlow, scomment)
                      SELECT r.iobjid, imoduleid, 0, sname, fidowner, iguidhigh, iguidlow, scomment
                      FROM repository r");

                // Drop before rename, since sp_rename needs the name repository free; the key
                // keeps the PK_repository name.
                ExecuteRepositoriesCommand("DROP TABLE repository");
                ExecuteRepositoriesCommand("sp_rename new_repository, repository");
                ExecuteRepositoriesCommand("sp_rename PK_new_repository, PK_repository");

                mLog.Info("Done upgrading SqlServerAzure repositories table from 63 to 65");

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error upgrading repositories table from" +
                    " version 63 to version 65. {0}", ex.Message);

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

/*
 * Adds fidparentmodule to the repositories database's repository table in three commands under the
 * long-transaction keep-alive, which the finally block restores. Repository databases are left
 * unchanged, and errors are logged and rethrown.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.MySql.Upgrade
{
    /// <summary>
    /// Adds the parent module column to the repository table for nested modules. Nothing changes
    /// per repository.
    /// </summary>
    internal class MySqlUpgrade63To65 : BaseUpgradeCommand
    {
        internal MySqlUpgrade63To65()
        {
            mTargetDatabaseVersion = 65;
        }

        internal override bool UpgradeRepositories()
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.Info("Upgrading Mysql repositories from version 63 to version 65. " +
                    "Adding multi-level submodule support.");

                ExecuteRepositoriesCommand("ALTER TABLE repository ADD fidparentmodule INT");
                // Every existing row gets 0 before the column becomes NOT NULL, so the MODIFY that
                // follows finds no NULL to reject; the order of the three commands matters. The
                // end result matches fidparentmodule in Repositories.Sql.
                ExecuteRepositoriesCommand("UPDATE repository SET fidparentmodule = 0");
                ExecuteRepositoriesCommand(
                    "ALTER TABLE repository MODIFY fidparentmodule INT NOT NULL");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error upgrading repositories table from version 63 to version 65. {0}",
                    e.Message);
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

/*
 * Sets ioverridegranted and ioverridedenied to 0 on every aclentry row of each repository
 * database, with the long transaction keep-alive raised for the duration.
 */
using System;

namespace Codice.CM.Data.Upgrade
{
    internal class Upgrade54To55 : BaseUpgradeCommand
    {
        internal Upgrade54To55()
        {
            mTargetDatabaseVersion = 55;
        }

        internal override bool UpgradeRepositories()
        {
            return true;
        }

        internal override bool UpgradeRepository(Common.RepId repId)
        {
            try
            {
                mDataManager.SetLongTransactionKeepAlive();

                mLog.InfoFormat("Upgrading repository {0} from version 54 to version 55. " +
                    "Filling the ioverridegranted and ioverridedenied fields in aclentry table. ", repId);

                // With no WHERE clause every row is rewritten, so a second run gives the same
                // result.
                ExecuteCommand(repId, "UPDATE aclentry SET ioverridegranted = 0, ioverridedenied = 0",
                    EnumTargetDatabase.Repository);

                mLog.InfoFormat("Done upgrading repository {0} from 54 to 55!", repId);

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository " + repId.ToString() +
                    " from version 54 to version 55.", e.Message);
                // Rethrown after logging, so version 55 is not recorded for the repository.
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }
    }
}

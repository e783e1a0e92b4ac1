/*
 * Changes the same default access entry in the repositories database again, matching the igranted
 * value written by Upgrade57To58 and replacing it. The target-version sort makes that step run
 * first. Repository databases are untouched.
 */
using System;

namespace Codice.CM.Data.Upgrade
{
    internal class Upgrade58To59 : BaseUpgradeCommand
    {
        internal Upgrade58To59()
        {
            mTargetDatabaseVersion = 59;
        }

        internal override bool UpgradeRepositories()
        {
            try
            {
                mLog.InfoFormat("Upgrading repositories from version 58 to version 59. Set new default aclentry for ALL_USERS group, new rm permissions added.");

                // A row that still holds the pre-58 value, or any other value, is not matched and
                // stays as it is.
                ExecuteCommand(Common.RepId.Invalid,
                    "UPDATE aclentry SET igranted=369098751 WHERE iaclentryid=0 " +
                    "AND fidacl=0 AND fidseid=0 AND igranted=367525887 AND idenied=0",
                    EnumTargetDatabase.Repositories);

                mLog.InfoFormat("Done upgrading repositories from 58 to 59!");
                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repositories from version 58 to version 59.",
                    e.Message);
                // Rethrown, so version 59 is not recorded for the repositories database.
                throw;
            }
            finally
            {
                mDataManager.RestoreTransactionKeepAlive();
            }
        }

        internal override bool UpgradeRepository(Common.RepId repId)
        {
            return true;
        }
    }
}

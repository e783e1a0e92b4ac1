/*
 * Changes the default access entry in the repositories database. Only the row with iaclentryid,
 * fidacl, fidseid and idenied all 0, and igranted at its previous value, gets the new igranted
 * value; a row with any other igranted is left alone. Repository databases are untouched.
 */
using System;

namespace Codice.CM.Data.Upgrade
{
    internal class Upgrade57To58 : BaseUpgradeCommand
    {
        internal Upgrade57To58()
        {
            mTargetDatabaseVersion = 58;
        }

        internal override bool UpgradeRepositories()
        {
            try
            {
                mLog.InfoFormat("Upgrading repositories from version 57 to version 58. Set new default aclentry for ALL_USERS group");

                // A second run matches no row, since igranted no longer holds the old value.
                ExecuteCommand(Common.RepId.Invalid, 
                    "UPDATE aclentry SET igranted=367525887 WHERE iaclentryid=0 " +
                    "AND fidacl=0 AND fidseid=0 AND igranted=368869375 AND idenied=0",
                    EnumTargetDatabase.Repositories);

                mLog.InfoFormat("Done upgrading repositories from 57 to 58!");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repositories from version 57 to version 58.",
                    e.Message);
                // Rethrown, so RunRepositoriesUpgrade does not record version 58.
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

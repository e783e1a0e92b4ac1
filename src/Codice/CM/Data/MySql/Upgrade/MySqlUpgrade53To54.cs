/*
 * Adds ioverridegranted and ioverridedenied to one repository's aclentry table while the
 * long-transaction keep-alive is set. The finally block restores the keep-alive whether the
 * commands succeed or throw. A failure is logged with the repository id and rethrown, so the step
 * returns true or throws, never false.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.MySql.Upgrade
{
    /// <summary>
    /// Adds the two override columns to aclentry in every repository database; the repositories
    /// database needs no change at this step.
    /// </summary>
    internal class MySqlUpgrade53To54 : BaseUpgradeCommand
    {
        internal MySqlUpgrade53To54()
        {
            mTargetDatabaseVersion = 54;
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
                    "Upgrading Mysql repository {0} from version 53 to version 54. " +
                    "Adding ioverridegranted and ioverridedenied fields in aclentry table.",
                    repId);

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]aclentry ADD ioverridegranted INT");

                // Each ALTER runs as its own command and MySQL commits DDL implicitly, so if this
                // one fails the first column stays added. Both columns are nullable with no
                // default, so existing rows get NULL.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]aclentry ADD ioverridedenied INT");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository {0} from version 53 to version 54. {1}",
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

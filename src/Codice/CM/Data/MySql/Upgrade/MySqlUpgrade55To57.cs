/*
 * Creates securedpath and securedpathbranchentry in one repository, running each command on its
 * own. The long-transaction keep-alive is set for the duration and restored in the finally block
 * even when a command throws. Errors are logged with the repository id and rethrown.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.MySql.Upgrade
{
    /// <summary>
    /// Creates the secured path tables in each repository; the repositories database needs no
    /// change at this step.
    /// </summary>
    internal class MySqlUpgrade55To57 : BaseUpgradeCommand
    {
        internal MySqlUpgrade55To57()
        {
            mTargetDatabaseVersion = 57;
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
                    "Upgrading Mysql repository {0} from version 55 to version 57. " +
                    "Creating tables securedpath and securedpathbranchentry", repId);

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]securedpath ( " +
                    " iobjid BIGINT NOT NULL, " +
                    " spath VARCHAR(1000) COLLATE ucs2_bin, " +
                    " stag VARCHAR(1000) COLLATE ucs2_bin )");

                // The primary key can only be added once the table exists, so the CREATE must come
                // first. Constraint names here carry [MODULE], whereas Repository.Sql writes them
                // bare; MySQL names a primary key PRIMARY in either case.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]securedpath " +
                    "ADD CONSTRAINT [MODULE]PK_securedpath PRIMARY KEY (iobjid)");

                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "CREATE TABLE [MODULE]securedpathbranchentry ( " +
                    " ibranchentryid BIGINT NOT NULL, " +
                    " fidsecuredpath BIGINT, " +
                    " fidbranch BIGINT )");

                // MySQL commits each DDL statement, so a failure at any point leaves the tables
                // created before it in place. The finished columns and keys match those that
                // Repository.Sql creates for new repositories.
                ExecuteRepositoryUpgradeSchemaCommand(repId,
                    "ALTER TABLE [MODULE]securedpathbranchentry " +
                    "ADD CONSTRAINT [MODULE]PK_securedpathbranchentry PRIMARY KEY (ibranchentryid)");

                return true;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error upgrading repository {0} from version 55 to version 57. {1}",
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

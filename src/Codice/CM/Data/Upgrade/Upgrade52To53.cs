/*
 * Adds an index on changeset.iparentid to each repository database and leaves the repositories
 * database untouched.
 */
using System;

namespace Codice.CM.Data.Upgrade
{
    internal class Upgrade52To53 : BaseUpgradeCommand
    {
        internal Upgrade52To53()
        {
            mTargetDatabaseVersion = 53;
        }

        internal override bool UpgradeRepositories()
        {
            return true;
        }

        internal override bool UpgradeRepository(Common.RepId repId)
        {
            try
            {
                mLog.Info("Upgrading Repository " + repId.ToString() +
                    " from version 52 to version 53. Creating the index CSET_FIDPARENT ON changeset.");

                // Runs the statement as written, without module-prefix conversion.
                ExecuteCommand(repId,
                    "CREATE INDEX CSET_FIDPARENT ON changeset (iparentid)",
                    EnumTargetDatabase.Repository);

                mLog.Info("Upgrade 52 to 53 Done!!");
            }
            catch (Exception)
            {
                // A failure is only logged; the method still returns true, so the manager records
                // version 53.
                mLog.Error("Error upgrading repository " + repId.ToString() +
                    " from version 52 to version 53. Error creating the index in the CHANGESET table.");
            }

            return true;
        }
    }
}

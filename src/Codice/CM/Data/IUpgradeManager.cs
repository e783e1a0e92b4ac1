/*
 * Upgrades all repositories and reports the result as a bool, and checks whether one repository is
 * upgraded.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IUpgradeManager
    {
        bool UpgradeRepositories();

        bool IsRepositoryUpgraded(RepId repId);
    }
}

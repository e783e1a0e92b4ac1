/*
 * Registers the MySQL-specific upgrade commands after the generic ones that the base constructor
 * added; list order doesn't matter, since UpgradeRepositories sorts every command by target
 * version.
 */
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.MySql.Upgrade
{
    internal class MySqlUpgradeManager : BaseUpgradeManager
    {
        internal MySqlUpgradeManager()
        {
            mCommandList.Add(new MySqlUpgrade53To54());
            mCommandList.Add(new MySqlUpgrade55To57());
            mCommandList.Add(new MySqlUpgrade59To60());
            mCommandList.Add(new MySqlUpgrade60To63());
            mCommandList.Add(new MySqlUpgrade63To65());
            mCommandList.Add(new MySqlUpgrade65To66());
        }
    }
}

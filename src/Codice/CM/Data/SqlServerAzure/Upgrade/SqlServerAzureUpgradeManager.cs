/*
 * Registers the Azure SQL upgrade steps in ascending order, 59 to 60, 60 to 63, 63 to 65 and 65 to
 * 66, the order they are added to mCommandList.
 */
using Codice.CM.Data.Upgrade;

namespace Codice.CM.Data.SqlServerAzure.Upgrade
{
    internal class SqlServerAzureUpgradeManager : BaseUpgradeManager
    {
        internal SqlServerAzureUpgradeManager()
        {
            mCommandList.Add(new SqlServerAzureUpgrade59To60());
            mCommandList.Add(new SqlServerAzureUpgrade60To63());
            mCommandList.Add(new SqlServerAzureUpgrade63To65());
            mCommandList.Add(new SqlServerAzureUpgrade65To66());
        }
    }
}

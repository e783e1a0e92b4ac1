/*
 * Returns the upgrade manager of the active backend: the file-system datalayer when loaded,
 * otherwise SQL.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class UpgradeManagerFactory
    {
        public static IUpgradeManager Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetUpgradeManager();

            return Datalayer.Sql().GetUpgradeManager();
        }
    }
}

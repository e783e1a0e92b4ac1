/*
 * Returns the data manager of the active backend: the file-system datalayer when loaded, otherwise
 * the SQL datalayer.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class DataManagerFactory
    {
        public static IDataManager Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetDataManager();

            return Datalayer.Sql().GetDataManager();
        }
    }
}

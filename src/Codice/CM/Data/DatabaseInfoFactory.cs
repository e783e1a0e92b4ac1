/*
 * Returns the database information service of the active backend: the file-system datalayer when
 * loaded, otherwise SQL.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class DatabaseInfoFactory
    {
        public static IDatabaseInfo Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetDatabaseInfo();

            return Datalayer.Sql().GetDatabaseInfo();
        }
    }
}

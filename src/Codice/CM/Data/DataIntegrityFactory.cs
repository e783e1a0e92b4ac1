/*
 * Returns the data-integrity service of the active backend: the file-system datalayer when one is
 * loaded, otherwise the SQL one.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class DataIntegrityFactory
    {
        public static IDataIntegrity Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetDataIntegrity();

            return Datalayer.Sql().GetDataIntegrity();
        }
    }
}

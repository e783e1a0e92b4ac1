/*
 * Returns the SEID activator of the active backend: the file-system datalayer when loaded,
 * otherwise SQL.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class SeidActivatorFactory
    {
        public static ISeidActivator Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetSeidActivator();

            return Datalayer.Sql().GetSeidActivator();
        }
    }
}

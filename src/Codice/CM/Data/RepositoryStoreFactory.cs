/*
 * Returns the repository store of the active backend: the file-system datalayer when loaded,
 * otherwise the SQL datalayer.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class RepositoryStoreFactory
    {
        public static IRepositoryStore Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetRepositoryStore();

            return Datalayer.Sql().GetRepositoryStore();
        }
    }
}

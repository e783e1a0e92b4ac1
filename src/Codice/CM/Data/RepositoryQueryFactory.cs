/*
 * Returns the repository query service of the active backend: the file-system datalayer when
 * loaded, otherwise SQL.
 */
using DatalayerFs;

namespace Codice.CM.Data
{
    public class RepositoryQueryFactory
    {
        public static IRepositoryQuery Get()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetRepositoryQuery();

            return Datalayer.Sql().GetRepositoryQuery();
        }
    }
}

/*
 * Checks one repository or the whole server, and returns the findings as non-generic lists.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IDataIntegrity
    {
        System.Collections.IList CheckRepository(RepId repId);
        System.Collections.IList CheckRepositoryServer();
    }
}

/*
 * Resolves a repository spec to the matching RepositoryInfo.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IRepositorySpecResolver
    {
        RepositoryInfo GetRepInfo(RepositorySpec serverSpec);
    }
}

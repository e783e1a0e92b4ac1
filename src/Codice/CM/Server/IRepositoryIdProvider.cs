/*
 * Returns a list of the next count object ids for a repository.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public interface IRepositoryIdProvider
    {
        List<long> GetNextRepositoryObjectIds(RepId repId, int count);
    }
}

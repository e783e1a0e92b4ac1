/*
 * Returns a long id from each GetNextId call.
 */
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public interface IIdGenerator
    {
        long GetNextId();
    }
}

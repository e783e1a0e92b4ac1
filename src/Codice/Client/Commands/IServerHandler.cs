/*
 * Declares a single query that lists repositories, with a flag to filter out deleted ones.
 */
using System.Collections;

namespace Codice.Client.Commands
{
    public interface IServerHandler
    {
        IList GetAllRepositories(
            bool bFilterDeleted);
    }
}

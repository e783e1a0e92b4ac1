/*
 * Reads the owner SEID of a repository, of one object in it, or of the server.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IOwnerQuery
    {
        SEID GetRepositoryOwner(RepId repId);

        SEID GetRepObjectOwner(
            RepId repId,
            long objId);

        SEID GetRepositoryServerOwner();
    }
}

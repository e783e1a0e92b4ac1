/*
 * Sets the owner SEID of the server, a repository or one object, each returning a long.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IOwnerStore
    {
        long SetRepositoryServerOwner(SEID owner);

        long SetRepositoryOwner(
            RepId repId,
            SEID owner);

        long SetRepObjectOwner(
            RepId repId,
            long objId,
            SEID owner);
    }
}

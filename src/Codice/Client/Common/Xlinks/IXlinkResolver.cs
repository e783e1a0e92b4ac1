/*
 * Converts an Xlink into a ClientXlink relative to its parent repository, which is given either as
 * a RepositoryInfo or as a RepositorySpec.
 */
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    public interface IXlinkResolver
    {
        ClientXlink ConvertXlinkToClientXlink(
            Xlink xlink,
            RepositoryInfo parentRepInfo);

        ClientXlink ConvertXlinkToClientXlink(
            Xlink xlink,
            RepositorySpec parentRepSpec);
    }
}

/*
 * Streams xlink data for a path in a changeset of a repository, under a SEID.
 */
using System.IO;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers
{
    public interface IXlinkQuery
    {
        Stream GetXlinkData(
            RepId repId,
            int csetId,
            string path,
            SEID seid);
    }
}

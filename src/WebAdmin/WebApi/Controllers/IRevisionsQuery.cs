/*
 * Opens a revision's content as a Stream in two forms, GetData and GetRaw, under a SEID.
 */
using System.IO;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers
{
    public interface IRevisionsQuery
    {
        Stream GetData(RepId repId, int revisionId, SEID seid);

        Stream GetRaw(RepId repId, int revisionId, SEID seid);
    }
}

/*
 * Lists history entries for a path at a changeset id in a repository, under the caller's SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IHistoryQuery
    {
        IEnumerable<HistoryModel> Get(
            RepId repId, int changesetId, string path, SEID seid);
    }
}

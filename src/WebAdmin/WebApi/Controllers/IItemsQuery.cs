/*
 * Fetches one ItemModel from a repository name and RepId plus name, type and path strings, under a
 * SEID.
 */
using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IItemsQuery
    {
        ItemModel Get(
            string repoName,
            RepId repId,
            string name,
            string type,
            string path,
            SEID seid);
    }
}

/*
 * Repository lookups: resolving a name to a RepId, and listing repositories for a user's SEID, for
 * an organization name, or all of them with no SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IRepositoriesQuery
    {
        RepId GetId(string repositoryName, SEID seid);

        IEnumerable<RepositoryModel> GetAllForUser(SEID seid);

        IEnumerable<RepositoryModel> GetAll();

        IEnumerable<RepositoryModel> GetAllForOrganization(
            string organization);
    }
}

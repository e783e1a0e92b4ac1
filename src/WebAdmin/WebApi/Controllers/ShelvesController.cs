/*
 * Exposes a DELETE endpoint that removes a shelve from a repository. The caller is authenticated,
 * ids of 1 or less are rejected, and the repository name is URL-decoded and resolved to an id. The
 * work is then delegated to ShelvesControl.Delete. Any exception becomes an error result.
 */
namespace WebAdmin.WebApi.Controllers
{
    using System;

    using Microsoft.AspNetCore.Mvc;

    using Codice.CM.Common;

    using WebAdmin.WebApi.Controllers.Authentication;
    using WebAdmin.WebApi.Controllers.Queries;
    using System.Net;

    [Area("WebApi")]
    public class ShelvesController : Controller
    {
        public ShelvesController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpDelete]
        public IActionResult Delete(string repoName, int shelveId)
        {
            try
            {
                UserToken userToken = mAuthenticateRequest.Authenticate(HttpContext);
                {
                    if (userToken == null)
                    {
                        return Errors.BuildInvalidApiTokenError();
                    }
                }

                // Ids 1, 0 and negatives are rejected before any repository lookup. This matches
                // the minimum of 2 that MergeToControl.GetShelveInfo applies.
                if (shelveId <= 1)
                {
                    return Errors.BuildBadRequestError("Shelve {0} is not valid", shelveId);
                }

                SEID seid = new SEID(userToken.Seid, false);
                repoName = WebUtility.UrlDecode(repoName);
                // GetId reports an unknown repository as RepId.Invalid rather than null, hence the
                // Equals check below.
                RepId repoId = mRepositoriesQuery.GetId(repoName, seid);

                if (repoId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // Failures in the delete come back as exceptions and are turned into errors by the
                // catch below; success returns an empty 200.
                ShelvesControl.Delete(repoId, shelveId, seid);
                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

/*
 * Lists a repository's changesets within an optional date range, or fetches one changeset by its
 * numeric id, as JSON. Both actions follow the same sequence: authenticate, build a SEID from the
 * token, decode and resolve the repository name, then query. A missing token, an unknown
 * repository, an unknown changeset and any thrown exception each become a response built by
 * Errors.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class ChangesetsController : Controller
    {
        public ChangesetsController(
            IRepositoriesQuery repositoriesQuery,
            IChangesetsQuery changesetsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mChangesetsQuery = changesetsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// Either bound may be left out of the query string. Both are converted with
        /// UtcDate.GetFromOffset before being passed on, together with the RepId and SEID.
        /// </summary>
        [HttpGet]
        public IActionResult GetAll(string repoName, DateTimeOffset? start, DateTimeOffset? end)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                // The decoded name replaces the parameter, so the lookup and the
                // repository-not-found message both use the readable form.
                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // Whatever list the query returns is serialized directly; no not-found check
                // applies to the list.
                return Json(mChangesetsQuery.GetAll(repId, UtcDate.GetFromOffset(start), UtcDate.GetFromOffset(end), seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult Get(string repoName, int changesetId)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // A null model means no changeset with that id was returned for this repository.
                // The error carries the id exactly as requested.
                var model = mChangesetsQuery.GetChangeset(repId, changesetId, seid);

                if (model == null)
                {
                    return Errors.BuildChangesetNotFoundError(changesetId);
                }

                return Json(model);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IChangesetsQuery mChangesetsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

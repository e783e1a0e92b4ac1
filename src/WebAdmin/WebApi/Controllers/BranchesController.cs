/*
 * Exposes a repository's branches as JSON: its main branch, all branches within an optional date
 * range, or one branch by name. Every action authenticates first, builds a SEID from the token and
 * resolves the URL-decoded repository name to a RepId; an invalid RepId ends the request before
 * the branch query is touched. GetMain answers failures with bare 401 or 404 codes. GetAll and Get
 * wrap the whole sequence in try/catch and answer with the bodies built by Errors, including one
 * for any exception the queries throw.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class BranchesController : Controller
    {
        public BranchesController(
            IRepositoriesQuery repositoriesQuery,
            IBranchesQuery branchesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mBranchesQuery = branchesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult GetMain(string repoName)
        {
            UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

            if (user == null)
            {
                return Unauthorized();
            }

            var seid = new SEID(user.Seid, false);

            // WebUtility.UrlDecode runs before the lookup, so a name sent as "a%20b" is looked up
            // as "a b".
            RepId repId = mRepositoriesQuery.GetId(WebUtility.UrlDecode(repoName), seid);

            if (repId.Equals(RepId.Invalid))
            {
                return NotFound();
            }

            BranchModel branch = mBranchesQuery.GetMainBranch(repId, seid);

            if (branch == null)
            {
                return NotFound();
            }

            return Json(branch);
        }

        /// <summary>
        /// Both range bounds may be omitted. dateTarget falls back to BranchQueryDateTarget.Branch
        /// when the query string leaves it out, and it is passed to GetAll unchanged.
        /// </summary>
        [HttpGet]
        public IActionResult GetAll(
            string repoName,
            DateTimeOffset? start,
            DateTimeOffset? end,
            BranchQueryDateTarget dateTarget = BranchQueryDateTarget.Branch)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                var seid = new SEID(user.Seid, false);

                // repoName is overwritten with its decoded form, so the not-found error below
                // names the repository as the user would write it, not as it was encoded.
                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                // Each nullable bound goes through UtcDate.GetFromOffset separately before the
                // query, and whatever the query returns is serialized as is.
                return Json(mBranchesQuery.GetAll(repId, UtcDate.GetFromOffset(start), UtcDate.GetFromOffset(end), dateTarget, seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult Get(string repoName, string branchName)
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

                // The branch name is decoded on its own, and the decoded form is used both for the
                // lookup and in the not-found message.
                branchName = WebUtility.UrlDecode(branchName);
                BranchModel branch = mBranchesQuery.GetBranch(repId, branchName, seid);

                if (branch == null)
                {
                    return Errors.BuildBranchNotFoundError(branchName);
                }

                return Json(branch);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IBranchesQuery mBranchesQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

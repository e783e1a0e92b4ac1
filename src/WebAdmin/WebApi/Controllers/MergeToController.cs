/*
 * Exposes two merge endpoints: one checks whether merge rules allow a branch-to-branch merge, and
 * one performs a merge. Both authenticate the caller, check model state, wrap the token's session
 * id in a SEID, URL-decode the repository name and resolve it, and return a not-found error if
 * that fails. They then delegate to MergeToControl and return its response as JSON. Any exception
 * becomes an error result through Errors.BuildExceptionError.
 */
namespace WebAdmin.WebApi.Controllers
{
    using System;

    using Microsoft.AspNetCore.Mvc;
    using System.Net;

    using WebAdmin.WebApi.Controllers.Authentication;
    using WebAdmin.WebApi.Controllers.Queries;
    using WebAdmin.WebApi.Requests;

    [Area("WebApi")]
    public class MergeToController : Controller
    {
        public MergeToController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        /// <summary>
        /// The destination branch comes from a value bound under the name "to".
        /// </summary>
        [HttpGet]
        public IActionResult IsAllowed(
            [FromRoute]string repoName,
            [FromRoute]string srcBranchName,
            [ModelBinder(Name = "to")]string dstBranchName)
        {
            try
            {
                Authentication.UserToken userToken = mAuthenticateRequest.Authenticate(HttpContext);
                {
                    if (userToken == null)
                    {
                        return Errors.BuildInvalidApiTokenError();
                    }
                }

                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                Codice.CM.Common.SEID seid = new Codice.CM.Common.SEID(userToken.Seid, false);
                // The repository name is decoded before lookup, so an encoded name such as
                // "my%20repo" resolves as "my repo".
                repoName = WebUtility.UrlDecode(repoName);
                Codice.CM.Common.RepositoryInfo repInfo =
                    RepositoriesQuery.GetRepositoryInfo(repoName, seid);

                if (repInfo == null)
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                srcBranchName = WebUtility.UrlDecode(srcBranchName);
                dstBranchName = WebUtility.UrlDecode(dstBranchName);
                // Names are decoded before the slash check, so "main%2Ftask" becomes "main/task"
                // and then "/main/task". An encoded "%2Fmain" becomes "/main" and gets no second
                // slash.
                if (!srcBranchName.StartsWith("/"))
                {
                    srcBranchName = "/" + srcBranchName;
                }

                if (!dstBranchName.StartsWith("/"))
                {
                    dstBranchName = "/" + dstBranchName;
                }

                Responses.MergeToAllowedResponse response =
                    MergeToControl.CanTakePlace(repInfo, srcBranchName, dstBranchName, seid);

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Merge failures such as conflicts or a missing branch come back inside the JSON body's
        /// status and message. MergeToControl.MergeTo catches those, so they do not reach this
        /// method's error path.
        /// </summary>
        [HttpPost]
        public IActionResult MergeTo(string repoName, [FromBody]MergeToRequest request)
        {
            try
            {
                Authentication.UserToken userToken = mAuthenticateRequest.Authenticate(HttpContext);
                {
                    if (userToken == null)
                    {
                        return Errors.BuildInvalidApiTokenError();
                    }
                }

                if (!ModelState.IsValid)
                {
                    return Errors.BuildInvalidModelStateError(ModelState);
                }

                Codice.CM.Common.SEID seid = new Codice.CM.Common.SEID(userToken.Seid, false);
                repoName = WebUtility.UrlDecode(repoName);
                Codice.CM.Common.RepositoryInfo repInfo =
                    RepositoriesQuery.GetRepositoryInfo(repoName, seid);

                if (repInfo == null)
                {
                    return Errors.BuildRepoNotFoundError(repoName);
                }

                Responses.MergeToResponse response =
                    MergeToControl.MergeTo(repInfo, request, seid);

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

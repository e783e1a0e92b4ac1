/*
 * Lists, reads and creates labels in a repository for the calling user. Each action authenticates
 * the request, URL-decodes the repository name and resolves it to a RepId before calling
 * ILabelsQuery, and it returns an Errors response when one of these steps fails. All three actions
 * catch any exception and map it through Errors.BuildExceptionError.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Authentication;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class LabelsController : Controller
    {
        public LabelsController(
            IRepositoriesQuery repositoriesQuery,
            ILabelsQuery labelsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mLabelsQuery = labelsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult GetAll(string repoName, DateTimeOffset? start, DateTimeOffset? end)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                SEID seid = new SEID(user.Seid);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                return Json(mLabelsQuery.GetAll(repId, UtcDate.GetFromOffset(start), UtcDate.GetFromOffset(end), seid));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult Get(string repoName, string labelName)
        {
            try
            {
                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                SEID seid = new SEID(user.Seid);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // The label name is decoded only after the repository is found, and the not-found
                // message shows the decoded name.
                labelName = WebUtility.UrlDecode(labelName);

                var labelInfo = mLabelsQuery.GetLabel(repId, labelName, seid);

                if (labelInfo == null)
                    return Errors.BuildLabelNotFoundError(labelName);

                return Json(labelInfo);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult Create(string repoName, [FromBody] CreateLabelRequest request)
        {
            try
            {
                // Model validation runs before authentication, so an invalid body answers 400
                // listing all its errors even when no valid token is present.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

                if (user == null)
                    return Errors.BuildInvalidApiTokenError();

                SEID seid = new SEID(user.Seid);

                repoName = WebUtility.UrlDecode(repoName);
                RepId repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Create returns nothing, so success is a 200 with an empty body. Failures reach
                // the catch as exceptions; e.g. a CmException gives 400.
                mLabelsQuery.Create(repId, request, seid);

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly ILabelsQuery mLabelsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

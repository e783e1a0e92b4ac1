/*
 * Returns the data of an xlink at a path in a given changeset as a binary stream. The action
 * authenticates the request, resolves the repository, prefixes the path with a slash and asks
 * IXlinkQuery for a stream. A null stream answers 400 rather than 404, and any exception goes
 * through Errors.BuildExceptionError.
 */
using System;
using System.Net;
using System.IO;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Authentication;


namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class XlinkController : Controller
    {
        public XlinkController(
            IRepositoriesQuery repositoriesQuery,
            IXlinkQuery xlinkQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mXlinkQuery = xlinkQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [DeleteResponseFile]
        public IActionResult GetData(
            string repoName,
            int changesetId,
            string path)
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

                // The path gets a slash prepended and is not URL-decoded; e.g. "lib/a" is queried
                // as "/lib/a".
                Stream stream = mXlinkQuery.GetXlinkData(
                    repId, changesetId, "/" + path, seid);

                // Example: path "lib" and changeset 12 give 400 with "The path /lib cannot be
                // found in the changeset 12".
                if (stream == null)
                    return Errors.BuildBadRequestError(
                        "The path {0} cannot be found in the changeset {1}",
                        "/" + path,
                        changesetId);

                FileStreamResult result = new FileStreamResult(
                    stream, "application/octet-stream");

                return result;
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IXlinkQuery mXlinkQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

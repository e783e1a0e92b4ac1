/*
 * Streams revision contents as application/octet-stream. GetRevisionData authenticates with the
 * usual request token. GetRevisionRaw instead takes a download token from the query string and
 * checks it through AuthenticateDownload against the repository name and revision id. Both actions
 * resolve the repository, ask IRevisionsQuery for a stream and wrap it in a FileStreamResult; a
 * null stream becomes a 404 with a revision message.
 */
using System;
using System.IO;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class RevisionsController : Controller
    {
        public RevisionsController(
            IRepositoriesQuery repositoriesQuery,
            IRevisionsQuery revisionsQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mRevisionsQuery = revisionsQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [DeleteResponseFile]
        public ActionResult GetRevisionData(
                string repoName,
                int revisionId)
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

                // FileStreamResult writes the stream to the response and disposes it after the
                // action returns, so the stream is not closed here.
                Stream stream = mRevisionsQuery.GetData(
                    repId, revisionId, seid);

                if (stream == null)
                    return BuildRevisionNotFoundError(revisionId);

                FileStreamResult result = new FileStreamResult(
                    stream, "application/octet-stream");

                return result;
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [DeleteResponseFile]
        public ActionResult GetRevisionRaw(
                [FromRoute]string repoName,
                [FromRoute]int revisionId,
                [FromQuery]string token)
        {
            // The repository name is passed here as received, before decoding, while GetId below
            // gets the decoded name.
            UserToken user = mAuthenticateRequest.AuthenticateDownload(
                repoName, revisionId, token);

            // Answers a bare 401; exceptions in this action are not wrapped by
            // Errors.BuildExceptionError.
            if (user == null)
                return Unauthorized();

            SEID seid = new SEID(user.Seid);

            RepId repId = mRepositoriesQuery.GetId(
                WebUtility.UrlDecode(repoName), seid);

            // The not-found message shows the name as received, not the decoded one.
            if (repId.Equals(RepId.Invalid))
                return Errors.BuildRepoNotFoundError(repoName);

            Stream stream = mRevisionsQuery.GetRaw(
                repId, revisionId, seid);

            if (stream == null)
                return BuildRevisionNotFoundError(revisionId);

            FileStreamResult result = new FileStreamResult(
                stream, "application/octet-stream");

            return result;
        }

        /// <summary>
        /// Example: revision 42 gives a 404 whose message is "The revision 42 was not found."
        /// </summary>
        static ActionResult BuildRevisionNotFoundError(
            int revisionId)
        {
            return Errors.BuildNotFoundResult(string.Format(
                "The revision {0} was not found.", revisionId));
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IRevisionsQuery mRevisionsQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

/*
 * Returns the annotation of one revision as JSON. The request is authenticated first, and the
 * token's Seid becomes a SEID. The URL-decoded repository name is then resolved to a RepId, and
 * only then is the annotate query asked for the revision. Failures become bare 401 or 404 status
 * codes, with no error body.
 */
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Controllers.Authentication;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class AnnotateController : Controller
    {
        public AnnotateController(
            IRepositoriesQuery repositoriesQuery,
            IAnnotateQuery annotateQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAnnotateQuery = annotateQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult Get(string repoName, int revisionId)
        {
            UserToken user = mAuthenticateRequest.Authenticate(HttpContext);

            if (user == null)
            {
                return Unauthorized();
            }

            // The same SEID is handed to both queries below, so every lookup is made with the
            // caller's token.
            var seid = new SEID(user.Seid, false);

            RepId repId = mRepositoriesQuery.GetId(WebUtility.UrlDecode(repoName), seid);

            if (repId.Equals(RepId.Invalid))
            {
                return NotFound();
            }

            // A null annotation is answered with 404, the same status as an unknown repository, so
            // a client cannot tell the two cases apart.
            var annotation = mAnnotateQuery.Get(repId, revisionId, seid);

            if (annotation == null)
            {
                return NotFound();
            }

            return Json(annotation);
        }

        readonly IRepositoriesQuery mRepositoriesQuery;
        readonly IAnnotateQuery mAnnotateQuery;
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

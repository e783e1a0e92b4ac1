/*
 * Serves web API endpoints that read a user's profile, read the profile template and patch a
 * profile. Each action first authenticates the request through the injected authenticator and
 * returns an invalid-token error when no user token results. User names arrive URL-encoded, so
 * they are decoded and resolved to a seid before any profile work. Patching is limited to the
 * caller's own profile, compared by seid, and any exception inside an action becomes an error
 * result instead of propagating.
 */
namespace WebAdmin.WebApi.Controllers
{
    using Codice.CM.Common;
    using Microsoft.AspNetCore.Mvc;

    using Newtonsoft.Json.Linq;

    using System;
    using System.Net;

    using WebAdmin.WebApi.Controllers.Authentication;
    using WebAdmin.WebApi.Controllers.ConfigUi;
    using WebAdmin.WebApi.Controllers.Profile;
    using WebAdmin.WebApi.Controllers.Queries;
    using WebAdmin.WebApi.Controllers.Template;

    [Area("WebApi")]
    public class UsersController : Controller
    {
        /// <summary>
        /// The authenticator comes from the caller, so tests or hosting code can supply any
        /// implementation.
        /// </summary>
        public UsersController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult GetUserProfile(string userName)
        {
            try
            {
                // Authentication runs before any other step, so an unauthenticated caller cannot
                // even learn whether a user name exists.
                UserToken userToken = mAuthenticateRequest.Authenticate(HttpContext);
                {
                    if (userToken == null)
                    {
                        return Errors.BuildInvalidApiTokenError();
                    }
                }

                // Decoding turns a name such as "john%20doe" into "john doe"; the decoded form is
                // used both for lookup and in error messages.
                userName = WebUtility.UrlDecode(userName);
                var seid = mSeidNameResolver.ResolveSeidFromName(userName);
                // An unknown name gives a null seid and is answered as a bad request rather than
                // not found.
                if (seid == null)
                {
                    return Errors.BuildBadRequestError(
                        "The user '{0}' does not exist.",
                        userName);
                }

                var userProfile = UsersControl.GetUserProfile(seid.Data);
                return Json(JsonConfig.BuildJsonObject(userProfile));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult GetProfileTemplate()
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

                var profileTemplate = UsersControl.GetProfileTemplate();
                // The template is written with its own serializer and returned as raw content
                // rather than through Json.
                return Content(TemplateJson.Serialize(profileTemplate));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPatch]
        public IActionResult PatchUserProfile(string userName, [FromBody]JObject userProfilePatchJson)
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

                userName = WebUtility.UrlDecode(userName);
                var seid = mSeidNameResolver.ResolveSeidFromName(userName);
                if (seid == null)
                {
                    return Errors.BuildBadRequestError(
                        "The user '{0}' does not exist.",
                        userName);
                }

                // Only the authenticated user may patch this profile; a different seid gets 403
                // Forbidden.
                if (seid.Data != userToken.Seid)
                {
                    return Errors.BuildResult(
                        HttpStatusCode.Forbidden,
                        string.Format("You cannot edit the profile of the user '{0}'.", userName));
                }

                var userProfilePatch = JsonConfig.ReadJsonObject(userProfilePatchJson);
                // A failed patch is reported as a template mismatch, telling the client to edit
                // the profile again.
                if (!UsersControl.TryPatchUserProfile(seid.Data, userProfilePatch, out var resultUserProfile))
                {
                    return Errors.BuildBadRequestError(
                        "The admin just modified the profile template. "
                        + "The profile you edited no longer matches the definition. "
                        + "You must edit your profile again.");
                }

                return Json(JsonConfig.BuildJsonObject(resultUserProfile));
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// The resolver is created per controller instance rather than injected.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
        readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

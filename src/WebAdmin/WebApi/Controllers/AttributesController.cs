/*
 * Exposes HTTP endpoints that read, change and create attributes in a named repository, delegating
 * the server work to AttributesControl. Every action follows the same sequence: authenticate the
 * request, build a SEID from the token, URL-decode the repository name and resolve it to a RepId,
 * then perform the attribute step. Each early failure maps to a specific error result, and any
 * exception becomes an exception error result. Both dependencies arrive by constructor injection
 * and are kept in read-only fields.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;

using WebAdmin.WebApi.Requests;
using WebAdmin.WebApi.Responses;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class AttributesController : Controller
    {
        public AttributesController(
            IRepositoriesQuery repositoriesQuery,
            IAuthenticateRequest authenticateRequest)
        {
            mRepositoriesQuery = repositoriesQuery;
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult GetAttributeValue(
            string repoName,
            string attributeName,
            string targetType,
            string targetName)
        {
            try
            {
                // Authentication comes first, so an unauthenticated caller gets the token error
                // before any other validation or lookup runs.
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                var seid = new SEID(userToken.Seid, false);
                repoName = WebUtility.UrlDecode(repoName);
                var repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                // Parsing ignores case, so "branch" and "Branch" both match. A value that parses
                // to a kind GetObjectId does not handle throws there and reaches the catch below,
                // not this bad-request path.
                if (!Enum.TryParse(
                        typeof(AttributeTargetType),
                        WebUtility.UrlDecode(targetType),
                        true,
                        out var result))
                {
                    return Errors.BuildBadRequestError(
                        "The objectType {0} is not supported", targetType);
                }

                targetName = WebUtility.UrlDecode(targetName);
                var targetObjId = AttributesControl.GetObjectId(
                    repId, (AttributeTargetType)result, targetName, seid);

                // -1 is AttributesControl's not-found value for branches, labels and changesets
                // alike, including changeset names that are not numbers.
                if (targetObjId == -1)
                {
                    return Errors.BuildBadRequestError(
                        "The {0} '{1}' was not found", targetType, targetName);
                }

                var response = new SingleResponse();
                // An object with no value for the attribute yields an empty Value rather than an
                // error.
                response.Value = AttributesControl.GetAttributeValueForObject(
                    repId, 
                    WebUtility.UrlDecode(attributeName), targetObjId, seid);

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPut]
        public IActionResult ChangeAttributeValue(
            string repoName,
            string attributeName,
            [FromBody] ChangeAttributeRequest request)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                // Model validation runs only after authentication succeeds, so an unauthenticated
                // caller never receives the invalid-model error.
                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                var seid = new SEID(userToken.Seid, false);
                repoName = WebUtility.UrlDecode(repoName);
                var repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                attributeName = WebUtility.UrlDecode(attributeName);
                // The attribute is resolved before the target object, so a request naming both a
                // missing attribute and a missing object reports the attribute.
                var attId = AttributesControl.GetAttributeId(
                    repId, attributeName, seid);

                if (attId == -1)
                {
                    return Errors.BuildBadRequestError(
                        "The attribute {0} was not found", attributeName);
                }

                // TargetType and TargetName come from the JSON body and are used without
                // URL-decoding, unlike the route values above.
                var targetObjId = AttributesControl.GetObjectId(
                    repId, request.TargetType, request.TargetName, seid);

                if (targetObjId == -1)
                {
                    return Errors.BuildBadRequestError(
                        "The {0} '{1}' was not found", request.TargetType, request.TargetName);
                }

                AttributesControl.SetAttributeValueForObject(
                    repId, attId, targetObjId, request.Value, seid);

                // Success returns an empty 200 response; nothing from the handler call is reported
                // back.
                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult CreateAttribute(
            string repoName,
            [FromBody] CreateAttributeRequest request)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                if (!ModelState.IsValid)
                    return Errors.BuildInvalidModelStateError(ModelState);

                var seid = new SEID(userToken.Seid, false);
                repoName = WebUtility.UrlDecode(repoName);
                var repId = mRepositoriesQuery.GetId(repoName, seid);

                if (repId.Equals(Codice.CM.Common.RepId.Invalid))
                    return Errors.BuildRepoNotFoundError(repoName);

                var response = new SingleResponse();

                var result = AttributesControl.CreateAttribute(repId, request, seid);
                // The body carries the boolean outcome as text, "True" or "False". A handler that
                // returns no attribute therefore still answers with a 200 and "False".
                response.Value = result.ToString();

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        private readonly IRepositoriesQuery mRepositoriesQuery;
        private readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

/*
 * Serves an organization's lock rules over HTTP in the CloudApi area. A GET returns the rules
 * assembled by LockRulesControl, and a POST replaces the rules of one repository or the
 * organization-wide ones. Each action logs the request, checks the token through the injected
 * IAuthenticatePlasticCloudRequest, and turns any exception into an ErrorResponse with code
 * "ApiError" and the exception message. Outcomes are told apart by the error code inside the JSON
 * body, not by the HTTP status.
 */
using System;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class LockRulesController : Controller
    {
        [HttpGet]
        public IActionResult GetOrganizationLockRules(
            [FromRoute] string organization)
        {
            CloudApiLog.Request(organization, "GetOrganizationLockRules");

            try
            {
                // The token check sits inside the try, so an exception thrown by the authenticator
                // is returned as ApiError instead of escaping the action.
                if (!mRequestAuthentication.FromContext(HttpContext))
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));

                OrganizationLockRulesResponse rules = LockRulesControl.GetOrganizationRules(organization, mRepositoriesQuery);
                return Json(rules);
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "GetOrganizationLockRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        [HttpPost]
        public IActionResult UpdateOrganizationLockRules(
            [FromRoute] string organization,
            [FromBody] UpdateLockRulesRequest rules)
        {
            CloudApiLog.Request(organization, "UpdateOrganizationLockRules");

            // The body is checked before authentication, so a request with no body gets
            // InvalidInput even when its token would be rejected.
            if (rules == null)
                return Json(new ErrorResponse("InvalidInput", "New lock rules object was null"));

            try
            {
                if (!mRequestAuthentication.FromContext(HttpContext))
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));

                // A null or empty Name targets the organization-wide rules, stored under "*",
                // which GetOrganizationRules later returns as GlobalRules.
                if (string.IsNullOrEmpty(rules.Name))
                {
                    LockRulesControl.SetRepositoryRules(organization, "*", rules.Rules);
                    // The parameterless ErrorResponse is the reply both branches send on success.
                    return Json(new ErrorResponse());
                }

                LockRulesControl.SetRepositoryRules(organization, rules.Name, rules.Rules);
                return Json(new ErrorResponse());
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "UpdateOrganizationLockRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        /// <summary>
        /// Both dependencies come from the constructor and are kept in readonly fields for the
        /// controller's lifetime.
        /// </summary>
        public LockRulesController(
           IAuthenticatePlasticCloudRequest requestAuthentication,
           IRepositoriesQuery repositoriesQuery)
        {
            mRequestAuthentication = requestAuthentication;
            mRepositoriesQuery = repositoriesQuery;
        }

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
        readonly IRepositoriesQuery mRepositoriesQuery;
    }
}

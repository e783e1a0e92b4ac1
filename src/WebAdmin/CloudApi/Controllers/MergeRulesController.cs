/*
 * Serves an organization's merge rules over HTTP in the CloudApi area. A GET returns the stored
 * rules and a POST saves a new set, both going through MergeRulesControl. Each action logs the
 * request, verifies the token with the injected IAuthenticatePlasticCloudRequest, and catches any
 * exception, logs it and returns an ErrorResponse with code "ApiError" and the exception message.
 * Success and failure are both reported as JSON bodies and are distinguished only by the error
 * code.
 */
using System;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    [Area("CloudApi")]
    public class MergeRulesController : Controller
    {
        [HttpGet]
        public IActionResult GetOrganizationMergeRules(
            [FromRoute] string organization)
        {
            CloudApiLog.Request(organization, "GetOrganizationMergeRules");
            try
            {
                if (!mRequestAuthentication.FromContext(HttpContext))
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));

                // The token check and the read share one try, so a failure in either is reported
                // as ApiError.
                return Json(MergeRulesControl.GetRules(organization));
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "GetOrganizationMergeRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        [HttpPost]
        public IActionResult SaveOrganizationMergeRules(
            [FromRoute] string organization,
            [FromBody] SaveMergeRulesRequest rules)
        {
            CloudApiLog.Request(organization, "SaveOrganizationMergeRules");

            // The null body is rejected before the token is checked, so this reply does not depend
            // on authentication.
            if (rules == null)
                return Json(new ErrorResponse("InvalidInput", "New merge rules object was null"));

            try
            {
                if (!mRequestAuthentication.FromContext(HttpContext))
                    return Json(new ErrorResponse("Unauthorized", "Invalid token"));

                // The whole rule set is passed on as received; this action does not inspect or
                // merge the individual rules.
                MergeRulesControl.SaveRules(organization, rules.MergeRules);
                // An ErrorResponse built with no arguments is the success reply.
                return Json(new ErrorResponse());
            }
            catch (Exception ex)
            {
                CloudApiLog.Exception(ex, "SaveOrganizationMergeRules");
                return Json(new ErrorResponse("ApiError", ex.Message));
            }
        }

        public MergeRulesController(
           IAuthenticatePlasticCloudRequest requestAuthentication)
        {
            mRequestAuthentication = requestAuthentication;
        }

        readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
    }
}

/*
 * Exposes HTTP endpoints that launch continuous-integration plans and query the status of a plan
 * execution, forwarding each request to the server's WebSocket REST API service. Each action
 * authenticates first and URL-decodes the plan path. It then blocks on the service task with Wait
 * before building a JSON response. Any exception, including one from the awaited task, is turned
 * into an exception error result.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.WebSockets;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Responses;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class ContinuousIntegrationController : Controller
    {
        public ContinuousIntegrationController(
            IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpPost]
        public IActionResult LaunchPlan(
            string ciName,
            string planPath,
            [FromBody] LaunchPlanRequest request)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                planPath = WebUtility.UrlDecode(planPath);
                var task = ServiceGarage.Get().GetWebSocketRestAPIService().LaunchPlan(
                    ciName, planPath, request.ObjectSpec, request.Comment, request.Properties);
                // Wait blocks the request thread until the launch completes. A faulted task throws
                // an AggregateException here, which the catch converts.
                task.Wait();

                var response = new SingleResponse();
                response.Value = task.Result;

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult GetStatusOfPlanName(
            string ciName,
            string planName,
            string executionId)
        {
            // The plan name is passed in as the plan path, so both routes share one
            // implementation. GetStatusOfPlanPath takes executionId before the path, which is why
            // the arguments are reordered.
            return GetStatusOfPlanPath(ciName, executionId, planName);
        }

        [HttpGet]
        public IActionResult GetStatusOfPlanPath(
            string ciName,
            string executionId,
            string planPath)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                planPath = WebUtility.UrlDecode(planPath);
                var task = ServiceGarage.Get().GetWebSocketRestAPIService().GetPlanStatus(
                    ciName, planPath, executionId);
                task.Wait();

                // A null status means the service found no such execution of the plan, and this is
                // reported as a bad request.
                if (task.Result == null)
                {
                    return Errors.BuildBadRequestError(
                        "The execution id {0} for plan '{1}' was not found", executionId, planPath);
                }

                var response = new GetPlanStatusResponse();
                response.IsFinished = task.Result.IsFinished;
                response.Succeeded = task.Result.Succeeded;
                response.Explanation = task.Result.Explanation;

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        private readonly IAuthenticateRequest mAuthenticateRequest;
    }
}

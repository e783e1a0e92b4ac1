/*
 * Exposes HTTP endpoints for issue-tracker operations: checking a connection, reading an issue URL
 * or field, setting a field, creating a release and listing a release's tasks. Every action
 * authenticates the caller first, then forwards its route values and body to the server's
 * WebSocket REST API service. Where the service returns a task, the action blocks on it with Wait.
 * Results are wrapped in a JSON response object or answered with an empty 200, and any exception,
 * including a faulted task, becomes an exception error result.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Server;
using Codice.CM.Server.WebSockets;

using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Responses;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    [Area("WebApi")]
    public class IssuesController : Controller
    {
        public IssuesController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpGet]
        public IActionResult IsConnected(string issueTrackerName)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                var response = new SingleResponse();
                // This call is used synchronously, and its result is sent as text through
                // ToString.
                response.Value = ServiceGarage.Get().GetWebSocketRestAPIService().
                    IsIssueTrackerConnected(issueTrackerName).ToString();

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult GetIssueUrl(
            string issueTrackerName, 
            string projectKey,
            string taskNumber)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                // The service takes the task number before the project key, the reverse of the
                // route parameter order.
                var task = ServiceGarage.Get().GetWebSocketRestAPIService().
                    GetIssueUrl(issueTrackerName, taskNumber, projectKey);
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
        public IActionResult GetIssueFieldValue(
            string issueTrackerName, 
            string projectKey,
            string taskNumber,
            string fieldName)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                // Same argument order as GetIssueUrl: task number first, then project key, then
                // the field name.
                var task = ServiceGarage.Get().GetWebSocketRestAPIService().
                    GetIssueFieldValue(issueTrackerName, taskNumber, projectKey, fieldName);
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

        [HttpPut] 
        public IActionResult SetIssueFieldValue(
            string issueTrackerName, 
            string projectKey,
            string taskNumber,
            string fieldName,
            [FromBody] SetIssueFieldRequest request)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                var task = ServiceGarage.Get().GetWebSocketRestAPIService().
                    SetIssueFieldValue(issueTrackerName, taskNumber, projectKey, fieldName, request.NewValue);
                // Waiting makes sure the update has finished, or its failure has been thrown,
                // before answering 200. No value is returned to the caller.
                task.Wait();

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpPost]
        public IActionResult CreateRelease(
            string issueTrackerName, 
            string projectKey,
            [FromBody] CreateReleaseRequest request)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                // Release name, comment and task numbers all come from the JSON body, while the
                // tracker and project come from the route.
                var task = ServiceGarage.Get().GetWebSocketRestAPIService().CreateRelease(
                    issueTrackerName, projectKey, request.ReleaseName, request.ReleaseComment, request.TaskNumbers);
                // Wait surfaces a failed release creation as an AggregateException, which is
                // caught below.
                task.Wait();

                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        [HttpGet]
        public IActionResult GetReleaseTasks(
            string issueTrackerName, 
            string projectKey,
            string releaseName)
        {
            try
            {
                var userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                    return Errors.BuildInvalidApiTokenError();

                var task = ServiceGarage.Get().GetWebSocketRestAPIService().GetReleaseTasks(
                    issueTrackerName, projectKey, releaseName);
                task.Wait();

                var response = new GetReleaseTasksResponse();
                // The service result is returned unchanged as the IntegratedTasks list of the
                // response.
                response.IntegratedTasks = task.Result;

                return Json(response);
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        /// <summary>
        /// Authenticator injected through the constructor and used by every action.
        /// </summary>
        private IAuthenticateRequest mAuthenticateRequest;
    }
}

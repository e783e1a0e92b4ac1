/*
 * Relays a message from a named notifier to a set of recipients through the server's WebSocket
 * REST API service, for an authenticated caller. The call blocks until the send task finishes, and
 * any failure becomes an error result.
 */
namespace WebAdmin.WebApi.Controllers
{
    using System;

    using Microsoft.AspNetCore.Mvc;

    using Codice.CM.Server;
    using WebAdmin.WebApi.Controllers.Authentication;
    using WebAdmin.WebApi.Requests;

    [Area("WebApi")]
    public class NotifyController : Controller
    {
        public NotifyController(IAuthenticateRequest authenticateRequest)
        {
            mAuthenticateRequest = authenticateRequest;
        }

        [HttpPost]
        public IActionResult NotifyMessage(
            string notifierName,
            [FromBody]NotifyMessageRequest request)
        {
            try
            {
                UserToken userToken = mAuthenticateRequest.Authenticate(HttpContext);

                if (userToken == null)
                {
                    return Errors.BuildInvalidApiTokenError();
                }

                // If the request body is missing, request is null here, and the resulting
                // exception is turned into an error by the catch below.
                var task = ServiceGarage.Get().GetWebSocketRestAPIService().NotifyMessage(
                    notifierName, request.Message, request.Recipients);
                // Wait blocks the request thread until the send completes. A failed task throws an
                // AggregateException, which the catch below turns into an error result.
                task.Wait();
                return Ok();
            }
            catch (Exception ex)
            {
                return Errors.BuildExceptionError(ex);
            }
        }

        IAuthenticateRequest mAuthenticateRequest;
    }
}

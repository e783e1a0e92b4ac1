/*
 * Turns failures in the web API controllers into ObjectResult responses whose status code fits the
 * failure and whose body is the JSON text {"error":{"message":...}}. The named builders format a
 * fixed message and pass it to BuildNotFoundResult or BuildResult, and both of those end in
 * BuildErrorBody. BuildExceptionError logs an exception and picks a status from its type, so a
 * controller's catch block can return its result directly.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using Newtonsoft.Json.Linq;

using Codice.CM.Common;
using Codice.CM.Server.WebSockets;
using Codice.LogWrapper;

namespace WebAdmin.WebApi.Controllers
{
    internal class Errors
    {
        internal static ActionResult BuildRepoNotFoundError(string repo)
        {
            // Example: repo "main" gives a 404 whose message is "The repository main was not
            // found."
            return BuildNotFoundResult(string.Format(
                "The repository {0} was not found.", repo));
        }

        internal static ActionResult BuildChangesetNotFoundError(
            int changeset)
        {
            return BuildNotFoundResult(string.Format(
                "The changeset {0} was not found.", changeset));
        }

        internal static ActionResult BuildShelveNotFoundError(
            int shelve)
        {
            return BuildNotFoundResult(string.Format(
                "The shelve {0} was not found.", shelve));
        }

        internal static ActionResult BuildBranchNotFoundError(
            string branch)
        {
            return BuildNotFoundResult(string.Format(
                "The branch {0} was not found.", branch));
        }

        internal static ActionResult BuildLabelNotFoundError(
            string label)
        {
            return BuildNotFoundResult(string.Format(
                "The label {0} was not found.", label));
        }

        internal static ActionResult BuildInvalidCredentials()
        {
            string msg = "Invalid credentials: username or password are not valid.";

            return BuildResult(HttpStatusCode.Unauthorized, msg);
        }

        internal static ActionResult BuildInvalidApiTokenError()
        {
            string msg = "An invalid user api token was provided.";

            return BuildResult(HttpStatusCode.Unauthorized, msg);
        }

        internal static ActionResult BuildExceptionError(Exception ex)
        {
            // Unwraps one level only, taking the AggregateException's inner exception, so a failed
            // task is classified by its cause instead of falling through to 500.
            if (ex is AggregateException && ex.InnerException != null)
                ex = ex.InnerException;

            // Logging comes before classification, so every exception passed here is logged,
            // whatever status it ends up with.
            LogException(ex);

            // The type tests run in this order and the first match wins; an exception matching
            // none of the three becomes a 500 carrying its own message.
            if (ex is PlugNotFoundException)
                return BuildNotFoundResult(ex.Message);

            if (ex is CmSecurityException)
                return BuildResult(HttpStatusCode.Unauthorized, ex.Message);

            if (ex is CmException)
                return BuildResult(HttpStatusCode.BadRequest, ex.Message);

            return BuildResult(HttpStatusCode.InternalServerError, ex.Message);
        }

        internal static void LogException(Exception ex)
        {
            // The message is logged at error level but the stack trace only at debug level, so
            // traces show up only when the "webui" logger has debug enabled.
            mLog.ErrorFormat("Error: {0}", ex.Message);

            mLog.DebugFormat(
                "StackTrace:{0}{1}",
                Environment.NewLine,
                ex.StackTrace);
        }

        internal static ActionResult BuildBadRequestError(
            string message, params object[] args)
        {
            // The message is a composite format string: braces that are not placeholders, or fewer
            // args than placeholders, make string.Format throw a FormatException.
            return BuildResult(HttpStatusCode.BadRequest,
                string.Format(message, args));
        }

        internal static ActionResult BuildInvalidModelStateError(
            ModelStateDictionary model)
        {
            System.Text.StringBuilder msg = new System.Text.StringBuilder();

            // Joins the messages of every error in every model entry, each followed by a space, so
            // errors "A" and "B" give "A B "; a model with no errors gives an empty message.
            foreach (var state in model.Values)
            {
                foreach (var error in state.Errors)
                {
                    msg.Append(error.ErrorMessage + " ");
                }
            }

            return BuildResult(HttpStatusCode.BadRequest, msg.ToString());
        }

        internal static ObjectResult BuildResult(
            HttpStatusCode httpCode, string message)
        {
            // The body is the JSON already serialized as a string, and the status is the numeric
            // value of httpCode, e.g. NotFound gives 404.
            return new ObjectResult(BuildErrorBody(message))
            {
                StatusCode = (int)httpCode,
            };
        }

        internal static ObjectResult BuildNotFoundResult(string message)
        {
            return BuildResult(
                HttpStatusCode.NotFound, message);
        }

        static string BuildErrorBody(string message)
        {
            // Example: message "x" builds {"error":{"message":"x"}}; JObject.ToString writes it
            // indented.
            JObject msg = new JObject(
                new JProperty("error",
                    new JObject(
                        new JProperty("message", message))));

            return msg.ToString();
        }

        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}

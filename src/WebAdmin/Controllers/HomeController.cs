/*
 * Serves the site root and the error page. Index sends anonymous users to the account flow and
 * signed-in users to the Network page in the Configuration area. Error logs the exception recorded
 * by the exception handler, if one is present, and renders an ErrorViewModel tagged with the
 * request's trace identifier.
 */
using System;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Diagnostics;

using Codice.LogWrapper;

using WebAdmin.Configuration.Controllers;
using WebAdmin.Models;
using WebAdmin.Shared;

namespace WebAdmin.Controllers
{
    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            if (!User.Identity.IsAuthenticated)
                return this.RedirectToAction(
                    nameof(AccountController.Index),
                    "Account");

            return this.RedirectToAction(
                nameof(NetworkController.Index),
                "Network",
                new { area = NavigationSections.Configuration});
        }

        public IActionResult Error()
        {
            TryToLogException();
            return View(new ErrorViewModel { RequestId = HttpContext.TraceIdentifier });
        }

        void TryToLogException()
        {
            IExceptionHandlerPathFeature pathFeature =
                HttpContext.Features.Get<IExceptionHandlerPathFeature>();

            // The feature is absent when Error is requested directly rather than through exception
            // handling, and then nothing is logged.
            if (pathFeature == null)
                return;

            // Any failure while logging is swallowed, so the error page still renders. The message
            // goes to the error level and the stack trace only to the debug level.
            try
            {
                mLog.ErrorFormat("An error ocurred trying to load '{0}': {1}",
                    pathFeature.Path, pathFeature.Error.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, pathFeature.Error.StackTrace);
            }
            catch (Exception) {}
        }

        static readonly ILog mLog = LogManager.GetLogger("HomeController");
    }
}

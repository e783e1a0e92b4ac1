/*
 * Serves the DevOps dashboard in the admin area: the dashboard page, JSON actions that start and
 * stop mergebots and plugs, partial views that redraw a single mergebot or plug, and a merge
 * activity report. Visitors without the intro cookie are sent to the intro page before the
 * dashboard is built. Each start and stop action catches any exception and answers with success
 * false and the exception message. The client therefore gets a JSON answer whether the call worked
 * or failed.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.DevOps.Controllers.Dashboard;
using WebAdmin.DevOps.Controllers.Mergebots;
using WebAdmin.DevOps.Models;

using Codice.CM.Common;

using Codice.CM.Server.Devops;

using WebAdmin.Configuration.Controllers.Security;
using WebAdmin.WebApi.Controllers;

namespace WebAdmin.DevOps.Controllers
{
    [Authorize]
    [Area("DevOps")]
    public class DashboardController : Controller
    {
        /// <summary>
        /// The branches query is used only by DailyMergeReport, which hands it to the merge
        /// activity retriever.
        /// </summary>
        public DashboardController(IBranchesQuery branchesQuery)
        {
            mBranchesQuery = branchesQuery;
        }

        public IActionResult Index()
        {
            // Until IntroController.Index has set the cookie, every visit redirects to the intro
            // page, so the intro is shown once per browser.
            if (!DevopsConfigurationCookies.IsIntroPageViewed(Request))
                return RedirectToAction("Index", "Intro");

            var model = DashboardModelBuilder.Build();

            // An error message that an earlier request placed in TempData is copied to ViewData so
            // the view can show it.
            if (TempData.ContainsKey("ErrorMessage"))
                ViewData["ErrorMessage"] = TempData["ErrorMessage"];

            // A null model or one that reports itself empty renders the Empty view instead of the
            // dashboard.
            if (model == null || model.IsEmpty())
                return View("Empty");

            return View(model);
        }

        [HttpPost]
        public IActionResult StartMergebot(string mergebotName)
        {
            try
            {
                // The plugs configured for the mergebot start first. If that throws, the mergebot
                // is not started and the exception message is returned.
                MergebotConfigActions.StartAllConfiguredPlugs(mergebotName);
                Mergebot.Start(mergebotName);
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult StopMergebot(string mergebotName)
        {
            try
            {
                Mergebot.Stop(mergebotName);
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult MergebotPartial(string mergebotName)
        {
            // The referring page's address goes to the partial view. With no Referer header this
            // is an empty string.
            ViewData["CurrentUrl"] = Request.Headers["Referer"].ToString();
            return PartialView("_MergebotPartial", Mergebot.GetModel(mergebotName));
        }

        [HttpPost]
        public IActionResult StartPlug(string plugName)
        {
            try
            {
                Plug.Start(plugName);
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult StopPlug(string plugName)
        {
            try
            {
                Plug.Stop(plugName);
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, errorMessage = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult PlugPartial(string plugName)
        {
            ViewData["CurrentUrl"] = Request.Headers["Referer"].ToString();
            return PartialView("_PlugPartial", Plug.GetModel(plugName));
        }

        public IActionResult DailyMergeReport(string mergeBotName, int? daysAgo)
        {
            // A missing daysAgo counts as 0, meaning today.
            int daysAgoToUse = daysAgo == null ? 0 : daysAgo.Value;

            SEID owner = SecurityServerAdmin.GetRepositoryServerOwner();

            ViewData["MergebotName"] = mergeBotName;
            ViewData["DaysAgo"] = daysAgoToUse;

            // The retriever gets the current UTC time and two day counts seven apart. For example,
            // daysAgo 3 passes 10 and 3, and no daysAgo passes 7 and 0.
            var mergeActivity = MergeActivityRetriever.GetMergeActivity(
                mergeBotName,
                DateTime.UtcNow,
                daysAgoToUse + 7,
                daysAgoToUse,
                mBranchesQuery,
                owner);

            return View(
                MergeReportModelBuilder.BuildModel(mergeActivity));
        }

        readonly IBranchesQuery mBranchesQuery;
    }
}

/*
 * Serves the performance snapshot in two ways: Index renders it in the default view, and
 * RefreshMonitor returns the same model as JSON. Both build a new snapshot for each request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Monitor.Models;
using WebAdmin.Monitor.Controllers.Performance;
using WebAdmin.Monitor.Controllers.PerformanceCounters;
using WebAdmin.Monitor.Controllers.ActiveMethodCalls;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.Monitor.Controllers
{
    [Authorize]
    [Area("Monitor")]
    public class PerformanceController : Controller
    {
        public IActionResult Index()
        {
            PerformanceModel performance = PerformanceModelBuilder.Build();

            return View(performance);
        }

        /// <summary>
        /// Has no verb attribute, so any HTTP method reaches this action.
        /// </summary>
        public IActionResult RefreshMonitor()
        {
            PerformanceModel performance = PerformanceModelBuilder.Build();

            return Json(performance);
        }
    }
}

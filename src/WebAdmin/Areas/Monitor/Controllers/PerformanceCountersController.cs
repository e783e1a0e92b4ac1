/*
 * Serves the performance counters monitor to authenticated users. Index renders a view from a
 * freshly built model, and RefreshMonitor returns the same model serialized as JSON so a page can
 * update its figures in place.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Monitor.Controllers.PerformanceCounters;

namespace WebAdmin.Areas.Monitor.Controllers
{
    [Area("Monitor")]
    [Authorize]
    public class PerformanceCountersController : Controller
    {
        public IActionResult Index()
        {
            return View(PerformanceCountersModelBuilder.Build());
        }

        public IActionResult RefreshMonitor()
        {
            return Json(PerformanceCountersModelBuilder.Build());
        }
    }
}

/*
 * Serves the active method calls monitor to authenticated users. Index renders the view from a
 * freshly built model, and RefreshMonitor returns that same model as JSON so a page can reload the
 * data without a new view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Monitor.Controllers.ActiveMethodCalls;

namespace WebAdmin.Areas.Monitor.Controllers
{
    [Area("Monitor")]
    [Authorize]
    public class ActiveMethodCallsController : Controller
    {
        public IActionResult Index()
        {
            return View(ActiveMethodCallsModelBuilder.Build());
        }

        public IActionResult RefreshMonitor()
        {
            return Json(ActiveMethodCallsModelBuilder.Build());
        }
    }
}

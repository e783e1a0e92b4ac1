/*
 * Serves the single page of the WebUI area. Dependency injection passes in the builder, which
 * creates the WebUiModel, and Index hands that model to the default view.
 */
using Microsoft.AspNetCore.Mvc;

using WebAdmin.WebUI.Controllers.ModelBuilder;


namespace WebAdmin.WebUI.Controllers
{
    [Area("WebUI")]
    public class AppController : Controller
    {
        public AppController(IWebUiModelBuilder modelBuilder)
        {
            mModelBuilder = modelBuilder;
        }

        [HttpGet]
        public IActionResult Index()
        {
            return View(mModelBuilder.Build());
        }

        IWebUiModelBuilder mModelBuilder;
    }
}

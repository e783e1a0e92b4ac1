/*
 * Shows the DevOps intro page and sets the cookie that stops the dashboard's redirect here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WebAdmin.DevOps.Controllers
{
    [Authorize]
    [Area("DevOps")]
    public class IntroController : Controller
    {
        public IActionResult Index()
        {
            DevopsConfigurationCookies.SetIntroPageAsViewed(Response);
            return View();
        }
    }
}

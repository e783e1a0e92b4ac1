/*
 * MVC actions for the security page: show the settings loaded from the web admin configuration
 * file, change the password stored there, and reset the server administrator. Each post redirects
 * back to Index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.Configuration.Models;
using WebAdmin.Configuration.Controllers.Security;

namespace WebAdmin.Configuration.Controllers
{
    [Authorize]
    [Area("Configuration")]
    public class SecurityController
        : Controller
    {
        public IActionResult Index()
        {
            var model = SecurityConfiguration.Load(
                ConfigurationFiles.GetWebAdminFilePath());

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ChangePassword(SecurityConfigurationModel model)
        {
            // Shows Index again with the submitted model, so validation messages appear and
            // nothing is saved.
            if (!ModelState.IsValid)
            {
                return View("Index", model);
            }

            SecurityConfiguration.ChangePassword(
                model.Password,
                ConfigurationFiles.GetWebAdminFilePath());

            return RedirectToAction("Index", new { });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult ResetAdmin()
        {
            SecurityConfiguration.ResetServerAdmin();

            return RedirectToAction("Index", new { });
        }
    }
}

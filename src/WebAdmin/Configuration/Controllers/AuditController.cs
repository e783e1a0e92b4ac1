/*
 * Serves the audit configuration page. Index loads the model from the server configuration file.
 * Save writes it back to that file only after both attribute validation and
 * AuditConfiguration.Validate pass; otherwise it redisplays Index with the posted values.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers.Audit;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers
{
    [Area("Configuration")]
    [Authorize]
    public class AuditController : Controller
    {
        #region Begin of class content generated from md
        public IActionResult Index()
        {
            return View(AuditConfiguration.Load(ConfigurationFiles.GetServerConfFilePath()));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(AuditConfigurationModel model)
        {
            if (!ModelState.IsValid)
            {
                return View("Index", model);
            }

            string message;
            if (!AuditConfiguration.Validate(model, out message))
            {
                // The empty key makes this a model-level error rather than one tied to a single
                // field.
                ModelState.AddModelError("", message);
                return View("Index", model);
            }

            AuditConfiguration.Save(model, ConfigurationFiles.GetServerConfFilePath());

            return RedirectToAction("Index", new { Result = Message.Saved });
        }
        #endregion End of class content generated from md
    }
}

/*
 * Serves the advanced configuration page. Index loads the model from the remoting and server
 * configuration files. Save cleans the posted model, validates it and writes it back to those same
 * two files. RenderTriggerVariable returns one empty trigger variable row for the form to insert.
 * Save runs attribute validation first and AdvancedConfiguration.Validate second; either failure
 * redisplays the Index view with the posted model, and success redirects.
 */
using System.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.Configuration.Controllers.Advanced;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers
{
    [Area("Configuration")]
    [Authorize]
    public class AdvancedController : Controller
    {
        #region Begin of class content generated from md
        public IActionResult Index()
        {
            return View(AdvancedConfiguration.Load(
                ConfigurationFiles.GetRemotingConfFilePath(),
                ConfigurationFiles.GetServerConfFilePath()));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(AdvancedConfigurationModel model)
        {
            // The rows that cleaning removes drop their validation state, and the remaining rows
            // are validated again under their new indexes.
            AdvancedConfiguration.CleanModel(model);
            // ToList snapshots the matching keys, so the removal loop does not modify the
            // collection it is enumerating.
            foreach (string key in ModelState.Keys
                .Where(name => name.StartsWith(nameof(model.TriggerVariables))).ToList())
                ModelState.Remove(key);
            // The collection is validated under the TriggerVariables prefix, so new errors attach
            // to keys of the same shape as the ones just removed.
            TryValidateModel(model.TriggerVariables, nameof(model.TriggerVariables));

            if (!ModelState.IsValid)
            {
                return View("Index", model);
            }

            string message;
            if (!AdvancedConfiguration.Validate(model, out message))
            {
                ModelState.AddModelError("", message);
                return View("Index", model);
            }

            AdvancedConfiguration.Save(
                model,
                ConfigurationFiles.GetRemotingConfFilePath(),
                ConfigurationFiles.GetServerConfFilePath());

            // Redirecting after a successful post means a browser refresh reloads Index instead of
            // repeating the save. The outcome travels as the Result route value.
            return RedirectToAction("Index", new { Result = Message.Saved });
        }

        /// <summary>
        /// The partial receives the row index and the collection name through ViewData, with a new
        /// TriggerVariableModel holding default values as its model.
        /// </summary>
        public IActionResult RenderTriggerVariable(int id)
        {
            ViewData["id"] = id;
            ViewData["propertyName"] = "TriggerVariables";

            var triggerVariableModel = new TriggerVariableModel();

            return PartialView("_TriggerVariablePartial", triggerVariableModel);
        }
        #endregion End of class content generated from md
    }
}

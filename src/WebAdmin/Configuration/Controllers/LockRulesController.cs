/*
 * Shows and saves the repository lock rules kept in lock.conf. Index and a rejected Save both fill
 * AvailableRepositories from the injected repositories query so the view can offer names.
 * RenderLockRule returns one blank rule row for the page to append, and Save checks the posted
 * rows and writes them only when ModelState is valid.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.Configuration.Controllers.LockRules;
using WebAdmin.Configuration.Models;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Models;

namespace WebAdmin.Configuration.Controllers
{
    [AreaAttribute("Configuration")]
    [Authorize]
    public class LockRulesController : Controller
    {
        readonly IRepositoriesQuery mRepositoriesQuery;

        public LockRulesController(IRepositoriesQuery repositoriesQuery)
        {
            mRepositoriesQuery = repositoriesQuery;
        }

        public IActionResult Index()
        {
            var lockRules = LockRulesConfiguration.GetLockRules(ConfigurationFiles.GetLockConfFilePath());
            lockRules.AvailableRepositories = GetAvailableRepositories();
            return View(lockRules);
        }

        /// <summary>
        /// The row index and collection name reach the partial through ViewData, together with a
        /// blank RepositoryLockRuleModel.
        /// </summary>
        public IActionResult RenderLockRule(int id)
        {
            ViewData["id"] = id;
            ViewData["propertyName"] = nameof(LockRulesModel.RepositoryRules);
            return PartialView("_LockRulePartial", new RepositoryLockRuleModel());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save(LockRulesModel model)
        {
            // No posted rows bind as null; an empty list lets the loop run zero times and the save
            // go ahead.
            if (model.RepositoryRules == null)
                model.RepositoryRules = new List<RepositoryLockRuleModel>();

            HashSet<string> repositories = new HashSet<string>();
            foreach (var repositoryRule in model.RepositoryRules)
            {
                if (repositoryRule.IsDeleted)
                {
                    // A row marked deleted drops any error on its RepositoryName, e.g. the key
                    // RepositoryRules[2].RepositoryName, which would otherwise keep ModelState
                    // invalid and block the save.
                    ModelState.Remove($"{nameof(LockRulesModel.RepositoryRules)}[{model.RepositoryRules.IndexOf(repositoryRule)}].RepositoryName");
                    continue;
                }

                // Blank names get neither the star check nor the duplicate check here.
                if (string.IsNullOrWhiteSpace(repositoryRule.RepositoryName))
                    continue;

                // A name of star after trimming is refused. Duplicates are compared untrimmed and
                // case-sensitively by the default string comparer, so "repo" and "Repo" both pass.
                if (repositoryRule.RepositoryName.Trim() == "*")
                    ModelState.AddModelError("", $"Repository name '{repositoryRule.RepositoryName}' is invalid.");
                else if (repositories.Contains(repositoryRule.RepositoryName))
                    ModelState.AddModelError("", $"Duplicate repository: {repositoryRule.RepositoryName}");
                else
                    repositories.Add(repositoryRule.RepositoryName);
            }

            if (!ModelState.IsValid)
            {
                // The list is rebuilt because it is not part of the posted form.
                model.AvailableRepositories = GetAvailableRepositories();
                return View("Index", model);
            }

            LockRulesConfiguration.SaveLockRules(model, ConfigurationFiles.GetLockConfFilePath(), string.Empty);

            return this.RedirectToAction("Index");
        }

        List<string> GetAvailableRepositories()
        {
            return mRepositoriesQuery.GetAll().Select(repo => repo.Name).ToList();
        }
    }
}

/*
 * Serves the learn-more pages for mergebot and plug types. It maps the type name from the request
 * to the view to render and answers 404 for any name it does not recognise. Matching is exact and
 * case-sensitive.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace WebAdmin.DevOps.Controllers
{
    [Authorize]
    [Area("DevOps")]
    public class LearnMoreController : Controller
    {
        public IActionResult Mergebot(string name)
        {
            // Both spellings of the trunk bot name render the same view.
            if (name == "trunk-bot" || name == "trunkbot")
                return View("TrunkBot");

            if (name == "multilinerbot")
                return View("MultilinerBot");

            if (name == "conflictsbot")
                return View("ConflictsBot");

            return NotFound();
        }

        public IActionResult Plug(string name)
        {
            // Only the lower-case keys below are accepted, so "jira" is found but "Jira" gets a
            // 404.
            if (!mValidPlugTypeNames.ContainsKey(name))
                return NotFound();

            string displayName = mValidPlugTypeNames[name];
            ViewData["Name"] = name;
            ViewData["DisplayName"] = displayName;
            // The display name is also the view name. For example, "teamcity" renders the TeamCity
            // view.
            return View(displayName);
        }

        static readonly Dictionary<string, string> mValidPlugTypeNames = new Dictionary<string, string>
        {
            { "bamboo", "Bamboo" },
            { "jenkins", "Jenkins" },
            { "teamcity", "TeamCity" },
            { "jira", "Jira" },
            { "polarion", "Polarion" },
            { "email", "Email" },
            { "slack", "Slack" },
        };
    }
}

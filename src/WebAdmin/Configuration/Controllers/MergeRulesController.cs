/*
 * Edits the merge rules kept for the current organization through the injected IStoreMergeRules
 * store. Index reads the rules and converts them with ToWebModel, and Save converts posted web
 * models back with ToMergeRule before storing them; both directions put an empty array in place of
 * null. The Render actions return blank partial rows for the page to add rule and
 * attribute-matching inputs.
 */
using System.Linq;
using Codice.CM.Server;
using Codice.CM.Server.MergeRules;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebAdmin.Configuration.Controllers.MergeRules;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers
{
    [AreaAttribute("Configuration")]
    [Authorize]
    public class MergeRulesController : Controller
    {
        IStoreMergeRules mStoreMergeRules;

        public MergeRulesController(IStoreMergeRules mergeConstraintStorage)
        {
            mStoreMergeRules = mergeConstraintStorage;
        }

        public IActionResult Index()
        {
            var organization = OrganizationContext.GetCurrentOrganization();
            // A null from ToWebModel shows an empty list rather than a null model.
            return View(mStoreMergeRules.Read(organization).ToWebModel() ?? new MergeRuleWebModel[0]);
        }

        public IActionResult RenderMergeRule()
        {
            // Uses the same name as the rules parameter that Save binds.
            ViewData["propertyName"] = "rules";
            return PartialView("_MergeRulePartial",
                new MergeRuleWebModel
                {
                    IsEnabled = true,
                    RepositoriesPattern = string.Empty,
                    Rule = MergeRuleWebModel.RuleType.OnlyAllowMergesIfReviewed,
                    MatchingTo = MergeRuleWebModel.Matching.Empty,
                    MatchingFrom = MergeRuleWebModel.Matching.Empty
                });
        }

        public IActionResult RenderAttributeMatching([FromQuery]string matchingPrefix)
        {
            // matchingPrefix comes from the query string; a missing one becomes an empty string.
            ViewData["propertyName"] = matchingPrefix ?? string.Empty;
            return PartialView("_BranchAttributeMatchingPartial", new MergeRuleWebModel.Matching.AttributeMatching());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Save([FromForm]MergeRuleWebModel[] rules)
        {
            // For children-only or parent-only rules the source matching is discarded: it is reset
            // to Empty and every ModelState key starting with rules[i].MatchingFrom is removed, so
            // that e.g. a leftover invalid rules[0].MatchingFrom value cannot block the save.
            for (int i = 0; i < rules.Length; i++)
            {
                if (rules[i].Rule == MergeRuleWebModel.RuleType.OnlyAllowMergesFromChildren ||
                    rules[i].Rule == MergeRuleWebModel.RuleType.OnlyAllowMergesFromParent)
                {
                    rules[i].MatchingFrom = MergeRuleWebModel.Matching.Empty;
                    var keysToRemoveFromModelState = (from key in ModelState.Keys
                                                      where key.StartsWith($"rules[{i}].MatchingFrom")
                                                      select key).ToArray();

                    foreach (var key in keysToRemoveFromModelState)
                        ModelState.Remove(key);
                }
            }
            // The posted array is re-rendered so the user keeps their edits.
            if (!ModelState.IsValid)
                return View("Index", rules);

            var mergeRules = rules.ToMergeRule();
            var organization = OrganizationContext.GetCurrentOrganization();
            mStoreMergeRules.Save(organization, mergeRules ?? new MergeRule[0]);
            return this.RedirectToAction("Index");
        }
    }
}

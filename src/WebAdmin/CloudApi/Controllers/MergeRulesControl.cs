/*
 * Reads and saves an organization's merge rules through the store returned by
 * StoreMergeRulesService.Get(). GetRules adds the organization name to the stored rules for the
 * API response, and SaveRules passes the array on unchanged.
 */
using Codice.CM.Server;
using Codice.CM.Server.MergeRules;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public static class MergeRulesControl
    {
        internal static OrganizationMergeRulesResponse GetRules(string organization)
        {
            return new OrganizationMergeRulesResponse()
            {
                OrganizationName = organization,
                MergeRules = StoreMergeRulesService.Get().Read(organization)
            };
        }

        internal static void SaveRules(string organization, MergeRule[] rules)
        {
            StoreMergeRulesService.Get().Save(organization, rules);
        }
    }
}

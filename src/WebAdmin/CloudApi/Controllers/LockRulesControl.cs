/*
 * Reads and writes per-organization lock rules through the lock rule storage returned by
 * StoreLockRulesService. GetOrganizationRules loads every stored rule for the organization once,
 * then walks the organization's repository list so that each repository appears in the response
 * even when it has no rules. The entry keyed "*" is reported separately as the organization-wide
 * rules. SetRepositoryRules writes a single entry, and the controller uses the same "*" key for
 * the global rules.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Lock;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Models;

namespace WebAdmin.CloudApi.Controllers
{
    public static class LockRulesControl
    {
        internal static OrganizationLockRulesResponse GetOrganizationRules(
            string organization,
            IRepositoriesQuery repositoriesQuery)
        {
            List<OrganizationLockRulesResponse.Repository> repositoriesResponse = new List<OrganizationLockRulesResponse.Repository>();
            Dictionary<string, LockRule> allRepRules = GetLockRulesStorage().GetAllRepositoriesRules(organization);

            foreach (RepositoryModel repository in repositoriesQuery.GetAllForOrganization(organization))
            {
                // Stays null when the storage has no entry for this repository name, so the
                // repository is still listed, with null Rules, rather than left out.
                string rules = null;
                if (allRepRules.TryGetValue(repository.Name, out LockRule lockRule))
                    rules = lockRule.Rules;

                repositoriesResponse.Add(new OrganizationLockRulesResponse.Repository()
                {
                    Name = repository.Name,
                    Rules = rules
                });
            }

            // Global rules default to an empty string, not null, when no "*" entry exists, unlike
            // the per-repository default above.
            string globalRules = string.Empty;
            if (allRepRules.TryGetValue("*", out LockRule globalLockRules))
                globalRules = globalLockRules.Rules;

            return new OrganizationLockRulesResponse()
            {
                GlobalRules = globalRules,
                OrganizationName = organization,
                Repositories = repositoriesResponse
            };
        }

        internal static void SetRepositoryRules(string organization, string repName, string rules)
        {
            GetLockRulesStorage().SetRules(organization, repName, rules);
        }

        static LocalLockRuleStorage GetLockRulesStorage()
        {
            // The cast needs the service to hand back a LocalLockRuleStorage; any other
            // implementation makes this throw InvalidCastException.
            return (LocalLockRuleStorage)StoreLockRulesService.Get();
        }
    }
}

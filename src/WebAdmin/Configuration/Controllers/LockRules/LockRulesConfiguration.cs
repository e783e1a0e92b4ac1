/*
 * Converts between the lock rules file and the web model. The entry keyed "*" becomes GlobalRules,
 * and every other repository becomes one entry in RepositoryRules. Saving builds a fresh map from
 * the model and writes it whole, so repositories missing from the model drop out of the file.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server.Lock;

using WAModels = WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.LockRules
{
    public static class LockRulesConfiguration
    {
        public const string ALL_REPOS = "*";

        public static WAModels.LockRulesModel GetLockRules(string lockConfFile)
        {
            WAModels.LockRulesModel model = new WAModels.LockRulesModel();
            model.RepositoryRules = new List<WAModels.RepositoryLockRuleModel>();
            
            // With no file, the model has an empty repository list and null GlobalRules.
            if (!File.Exists(lockConfFile))
            {
                return model;
            }

            OrganizationLockRules lockRules = OrganizationLockRules.Build(lockConfFile);

            foreach(string repo in lockRules.GetRepositories())
            {
                Codice.CM.Common.LockRule repoLockRule = lockRules.GetRepositoryRule(repo);

                // Repositories without a rule are left out of the model.
                if (repoLockRule == null)
                {
                    continue;
                }

                WAModels.RepositoryLockRuleModel repoModel = new WAModels.RepositoryLockRuleModel()
                {
                    Rules = repoLockRule.Rules,
                    RepositoryName = repo
                };
                if (repo == ALL_REPOS)
                {
                    model.GlobalRules = repoModel;
                    continue;
                }

                model.RepositoryRules.Add(repoModel);
            }

            return model;
        }

        public static void SaveLockRules(WAModels.LockRulesModel model, string lockConfFile, string lockServer)
        {
            Dictionary<string, Codice.CM.Common.LockRule> organizationLockRules = new Dictionary<string, Codice.CM.Common.LockRule>();

            // Global rules are written only when non-empty, so a missing or blank global entry
            // removes "*" from the file.
            if (model.GlobalRules != null && !string.IsNullOrEmpty(model.GlobalRules.Rules))
            {
                organizationLockRules.Add(ALL_REPOS, new Codice.CM.Common.LockRule(lockServer, model.GlobalRules.Rules));
            }

            foreach(WAModels.RepositoryLockRuleModel repo in model.RepositoryRules)
            {
                if (repo.IsDeleted)
                {
                    continue;
                }

                // Every rule is tagged with the given lock server. A repository name that appears
                // twice, or a repository named "*" while global rules are set, makes
                // Dictionary.Add throw.
                Codice.CM.Common.LockRule repoLockRule = new Codice.CM.Common.LockRule(lockServer, repo.Rules);
                organizationLockRules.Add(repo.RepositoryName, repoLockRule);
            }

            OrganizationLockRules.Save(organizationLockRules, lockConfFile);
        }
    }
}

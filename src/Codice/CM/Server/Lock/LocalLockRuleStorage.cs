/*
 * Stores lock rules for each organization in a config file and does every read or rewrite of that
 * file under a lock held per organization. Each public operation resolves the organization name to
 * a numeric id and maps the id to a file path. It then acquires the store lock for that id, parses
 * or rewrites the rules, and releases the lock in a finally block. Concurrent callers for the same
 * organization therefore take turns on the file's read-modify-write. Rule edits keep the
 * repository's existing lock server and only replace or append the rule text.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server.Cloud;
using Codice.Utils;

namespace Codice.CM.Server.Lock
{
    public class LocalLockRuleStorage : ILockRuleStorage
    {
        public LocalLockRuleStorage(
            string baseDirectory,
            IGetOrganizationId getOrganizationId,
            ILockPerOrganization storeLock)
        {
            mBaseDirectory = baseDirectory;
            mStoreLock = storeLock;
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// The file is parsed under the lock so that a concurrent AddRule or SetRules cannot be
        /// seen half-written.
        /// </summary>
        LockRule ILockRuleStorage.GetRepositoryRule(string organization, string repName)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            // The path is computed before acquiring, so only file I/O runs under the lock; Release
            // in finally stops the lock leaking when parsing throws.
            mStoreLock.Acquire(orgId);
            try
            {
                OrganizationLockRules lockConfig = OrganizationLockRules.Build(configFile);
                return lockConfig.GetRepositoryRule(repName);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Appends a rule to the repository's existing rules instead of replacing them. Parse, edit
        /// and save run under one lock acquisition, so two concurrent appends cannot overwrite each
        /// other.
        /// </summary>
        void ILockRuleStorage.AddRule(string organization, string repoName, string newRule)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                var lockRules = OrganizationLockRules.ParseLockConfigFile(configFile);

                // A repository with no entry yet gets an empty placeholder, so its new entry has
                // an empty lock server and just newRule as its text.
                LockRule repoRule = GetRepoRule(lockRules, repoName);
                lockRules[repoName] = new LockRule(
                    repoRule.LockServer,
                    GetNewRuleText(repoRule.Rules, newRule));

                OrganizationLockRules.Save(lockRules, configFile);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        public Dictionary<string, LockRule> GetAllRepositoriesRules(string organization)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                return OrganizationLockRules.ParseLockConfigFile(configFile);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Unlike AddRule, this replaces the repository's whole rule text while keeping its lock
        /// server.
        /// </summary>
        public void SetRules(string organization, string repoName, string rules)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            string configFile = GetOrganizationConfigFile(orgId);

            mStoreLock.Acquire(orgId);
            try
            {
                var lockRules = OrganizationLockRules.ParseLockConfigFile(configFile);

                LockRule repoRule = GetRepoRule(lockRules, repoName);
                lockRules[repoName] = new LockRule(
                    repoRule.LockServer,
                    rules);

                OrganizationLockRules.Save(lockRules, configFile);
            }
            finally
            {
                mStoreLock.Release(orgId);
            }
        }

        /// <summary>
        /// Returns the stored rule, or an empty placeholder so callers can build a new entry
        /// without a null check.
        /// </summary>
        static LockRule GetRepoRule(Dictionary<string, LockRule> rules, string repoName)
        {
            if (rules.TryGetValue(repoName, out LockRule rule))
                return rule;

            return new LockRule(string.Empty, string.Empty);
        }

        /// <summary>
        /// Id 0 puts the file directly under the base directory; any other id resolves to a path
        /// for that organization beneath it.
        /// </summary>
        string GetOrganizationConfigFile(uint orgId)
        {
            if (orgId == 0)
                return Path.Combine(mBaseDirectory, LOCKS_CONFIG_FILE);

            return CloudConfigFolder.GetOrganizationFilePathFromBasePath(
                mBaseDirectory, orgId, LOCKS_CONFIG_FILE);
        }

        /// <summary>
        /// Joins rule text with a single line break: existing "a" and new "b" give "a" + NewLine +
        /// "b". If existing already ends with NewLine, no extra break is added. Null or empty
        /// existing text yields newRule alone.
        /// </summary>
        static string GetNewRuleText(string existingRules, string newRule)
        {
            if (string.IsNullOrEmpty(existingRules))
                return newRule;

            if (existingRules.EndsWith(Environment.NewLine))
                return existingRules + newRule;

            return existingRules + Environment.NewLine + newRule;
        }

        const string LOCKS_CONFIG_FILE = "lock.conf";

        readonly string mBaseDirectory;
        readonly ILockPerOrganization mStoreLock;
        readonly IGetOrganizationId mGetOrganizationId;
    }
}

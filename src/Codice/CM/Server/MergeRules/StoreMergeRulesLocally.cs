/*
 * Stores merge rules per organization as JSON files under a base directory. The organization name
 * is mapped to a numeric id, and each file read or write happens between Acquire and Release of
 * that id on the per-organization lock. Id 0 uses mergerules.conf directly in the base directory;
 * other ids use a path built by CloudConfigFolder.
 */
using System.IO;

namespace Codice.CM.Server.MergeRules
{
    public class StoreMergeRulesLocally : IStoreMergeRules
    {
        MergeRule[] IStoreMergeRules.Read(string organization)
        {
            uint organizationId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            string rulesConfigPath = GetOrganizationConfigFile(organizationId);

            // The path is resolved before the lock is taken. Release is in finally, so a read that
            // throws on bad JSON still frees the organization's lock.
            mStoreLock.Acquire(organizationId);

            try
            {
                return OrganizationMergeRules.Read(rulesConfigPath);
            }
            finally
            {
                mStoreLock.Release(organizationId);
            }
        }

        void IStoreMergeRules.Save(string organization, MergeRule[] mergeRules)
        {
            uint organizationId = Organizations.GetOrganizationIdFromName(
                mGetOrganizationId, organization);

            string rulesConfigPath = GetOrganizationConfigFile(organizationId);

            // Writes go through the same per-organization lock as reads, so a Save and a Read for
            // one id do not touch the file between the same Acquire and Release.
            mStoreLock.Acquire(organizationId);

            try
            {
                OrganizationMergeRules.Write(mergeRules, rulesConfigPath);
            }
            finally
            {
                mStoreLock.Release(organizationId);
            }
        }

        /// <summary>
        /// getOrganizationId may be null; StoreMergeRulesService passes null when it is initialized
        /// for the non-cloud config folder.
        /// </summary>
        public StoreMergeRulesLocally(
            string baseDirectory,
            IGetOrganizationId getOrganizationId,
            ILockPerOrganization storeLock)
        {
            mBaseDirectory = baseDirectory;
            mStoreLock = storeLock;
            mGetOrganizationId = getOrganizationId;
        }

        string GetOrganizationConfigFile(uint orgId)
        {
            // For example, a base directory "/srv/conf" with id 0 gives
            // "/srv/conf/mergerules.conf".
            if (orgId == 0)
            {
                return Path.Combine(mBaseDirectory, MERGE_RULES_CONFIG_FILE);
            }

            return Cloud.CloudConfigFolder.GetOrganizationFilePathFromBasePath(
                 mBaseDirectory, orgId, MERGE_RULES_CONFIG_FILE);
        }

        const string MERGE_RULES_CONFIG_FILE = "mergerules.conf";

        readonly IGetOrganizationId mGetOrganizationId;
        readonly string mBaseDirectory;
        readonly ILockPerOrganization mStoreLock;
    }
}

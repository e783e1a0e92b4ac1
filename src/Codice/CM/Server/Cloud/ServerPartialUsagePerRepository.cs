/*
 * Accumulates usage counters per organization in process memory until the next clear. One static
 * map goes from organization to per-repository usage entries, and another holds each
 * organization's bytes transferred outside any repository. The Get…Usage and Get…Bytes methods
 * create entries on first use and return the stored ones. GetPartialUsage combines both maps into
 * one list with a single entry per organization, and ClearCurrentUsage replaces both maps with
 * empty ones.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    internal static class ServerPartialUsagePerRepository
    {
        /// <summary>
        /// The first loop covers organizations with non-repository transfers and attaches their
        /// repository usages if they have any. The second loop adds organizations that appear only
        /// in the repository map, so an organization found in both maps appears once. Returns null
        /// instead of an empty list when both maps are empty.
        /// </summary>
        internal static List<OrganizationPartialUsagePerRepository> GetPartialUsage()
        {
            List<OrganizationPartialUsagePerRepository> partialUsage = new List<OrganizationPartialUsagePerRepository>();

            foreach (KeyValuePair<string, TransferredBytes> transferredOfOrg in mOrganizationTransferred)
            {
                OrganizationPartialUsagePerRepository orgPartialUsage = new OrganizationPartialUsagePerRepository();
                orgPartialUsage.Organization = transferredOfOrg.Key;
                orgPartialUsage.NoRepositoryRelatedReceivedBytes = transferredOfOrg.Value.ReceivedBytes;
                orgPartialUsage.NoRepositoryRelatedSentBytes = transferredOfOrg.Value.SentBytes;

                Dictionary<RepId, RepositoryPartialUsage> repPartialUsageByRepId;
                if (mCurrentRepositoryUsages.TryGetValue(orgPartialUsage.Organization, out repPartialUsageByRepId))
                {
                    // Built from the dictionary values, so the order follows the dictionary, not
                    // the order in which repositories were added.
                    orgPartialUsage.RepositoryUsages = new List<RepositoryPartialUsage>(repPartialUsageByRepId.Values);
                }

                partialUsage.Add(orgPartialUsage);
            }

            foreach (KeyValuePair<string, Dictionary<RepId, RepositoryPartialUsage>> entry in mCurrentRepositoryUsages)
            {
                // Organization with no transfer information for repository related requests
                if (mOrganizationTransferred.ContainsKey(entry.Key))
                    continue;

                // These entries keep the default values for the non-repository byte fields.
                OrganizationPartialUsagePerRepository orgPartialUsage = new OrganizationPartialUsagePerRepository();
                orgPartialUsage.Organization = entry.Key;
                orgPartialUsage.RepositoryUsages = new List<RepositoryPartialUsage>(entry.Value.Values);

                partialUsage.Add(orgPartialUsage);
            }

            if (partialUsage.Count == 0)
                return null;

            return partialUsage;
        }

        /// <summary>
        /// On first use it creates the organization map and stores a new entry with RepId set;
        /// later calls for the same organization and repository return that stored entry until
        /// ClearCurrentUsage runs.
        /// </summary>
        internal static RepositoryPartialUsage GetPartialRepositoryUsage(string organization, RepId repId)
        {
            Dictionary<RepId, RepositoryPartialUsage> repUsageByRepId;
            if (!mCurrentRepositoryUsages.TryGetValue(organization, out repUsageByRepId))
            {
                repUsageByRepId = new Dictionary<RepId, RepositoryPartialUsage>();
                mCurrentRepositoryUsages[organization] = repUsageByRepId;
            }

            RepositoryPartialUsage repPartialUsage;
            if (!repUsageByRepId.TryGetValue(repId, out repPartialUsage))
            {
                repPartialUsage = new RepositoryPartialUsage();
                repPartialUsage.RepId = repId;
                repUsageByRepId[repId] = repPartialUsage;
            }

            return repPartialUsage;
        }

        /// <summary>
        /// TransferredBytes is a class, so counters added to the returned object are the ones
        /// GetPartialUsage later reports.
        /// </summary>
        internal static TransferredBytes GetOrganizationTransferredBytes(string organization)
        {
            TransferredBytes orgTransferredBytes;
            if (!mOrganizationTransferred.TryGetValue(organization, out orgTransferredBytes))
            {
                orgTransferredBytes = new TransferredBytes();
                mOrganizationTransferred.Add(organization, orgTransferredBytes);
            }

            return orgTransferredBytes;
        }

        /// <summary>
        /// Replaces the maps rather than clearing them; entries handed out earlier are no longer
        /// held and any later changes to them are not reported.
        /// </summary>
        internal static void ClearCurrentUsage()
        {
            mCurrentRepositoryUsages = new Dictionary<string, Dictionary<RepId, RepositoryPartialUsage>>();
            mOrganizationTransferred = new Dictionary<string, TransferredBytes>();
        }

        private static Dictionary<string, Dictionary<RepId, RepositoryPartialUsage>> mCurrentRepositoryUsages = new Dictionary<string, Dictionary<RepId, RepositoryPartialUsage>>();
        private static Dictionary<string, TransferredBytes> mOrganizationTransferred = new Dictionary<string, TransferredBytes>();

        /// <summary>
        /// Unsigned 64-bit byte counters for a single organization.
        /// </summary>
        internal class TransferredBytes
        {
            public UInt64 SentBytes;
            public UInt64 ReceivedBytes;
        }
    }
}

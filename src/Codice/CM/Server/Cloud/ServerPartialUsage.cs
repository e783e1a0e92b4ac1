/*
 * Accumulates usage deltas in memory per organization, by repository and by user, by updating
 * entries held by ServerPartialUsagePerRepository and ServerPartialUsagePerUser under one shared
 * lock. Each recording method ignores the call when there is no organization, whether that
 * organization is passed in or read from OrganizationContext. User entries are touched only when a
 * user name is available. GetPartialRepositoryUsages and GetPartialUserUsages read and clear their
 * store in one locked step, so an update made through this class lands in exactly one drained
 * batch. OrganizationUsageMonitor performs that draining.
 */
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    public static class ServerPartialUsage
    {
        /// <summary>
        /// The same bytes are counted twice, once in the repository breakdown and once in the user
        /// breakdown. Example: 10 bytes for organization "a", user "u" and repository R add 10 to
        /// R's ReceivedBytes and 10 to u's ReceivedBytes.
        /// </summary>
        public static void AddReceivedBytes(
            string organization, string user, RepId repId, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).ReceivedBytes += bytes;

                // Returning inside the lock releases it. An empty user only skips the user part;
                // the repository update above is already applied.
                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).ReceivedBytes += bytes;
            }
        }

        /// <summary>
        /// The sent-direction twin of the repository overload of AddReceivedBytes, with the same
        /// double counting.
        /// </summary>
        public static void AddSentBytes(
            string organization, string user, RepId repId, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).SentBytes += bytes;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).SentBytes += bytes;
            }
        }

        /// <summary>
        /// With no repository id, the bytes go to an organization-level transfer total instead of a
        /// repository entry, while user accounting is unchanged.
        /// </summary>
        public static void AddReceivedBytes(
            string organization, string user, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetOrganizationTransferredBytes(
                    organization).ReceivedBytes += bytes;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).ReceivedBytes += bytes;
            }
        }

        /// <summary>
        /// The sent-direction twin of the organization-level AddReceivedBytes.
        /// </summary>
        public static void AddSentBytes(
            string organization, string user, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetOrganizationTransferredBytes(
                        organization).SentBytes += bytes;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).SentBytes += bytes;
            }
        }

        /// <summary>
        /// Data only grows here. Deletions go to DeletedDataSize through RemoveDataBytes and are
        /// not subtracted, so both fields must be read to get a net figure.
        /// </summary>
        public static void AddDataBytes(
            string organization, RepId repId, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).DataSize += bytes;
            }
        }

        /// <summary>
        /// Adds to DeletedDataSize rather than subtracting from DataSize.
        /// </summary>
        public static void RemoveDataBytes(
            string organization, RepId repId, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).DeletedDataSize += bytes;
            }
        }

        /// <summary>
        /// Operation counters take the organization and user from the current call context rather
        /// than from parameters. The user is read outside the lock and only after the organization
        /// check, so calls with no organization never consult CmCallContext.
        /// </summary>
        public static void AddCheckinOperation(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).CheckinsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).CheckinsCount++;
            }
        }

        /// <summary>
        /// Counts pushes with the same context lookup and repository-then-user order as
        /// AddCheckinOperation.
        /// </summary>
        public static void AddPushOperation(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).PushesCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).PushesCount++;
            }
        }

        /// <summary>
        /// Counts pulls the same way as AddCheckinOperation.
        /// </summary>
        public static void AddPullOperation(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).PullsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).PullsCount++;
            }
        }

        /// <summary>
        /// Counts diffs the same way as AddCheckinOperation.
        /// </summary>
        public static void AddDiffOperation(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).DiffsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).DiffsCount++;
            }
        }

        /// <summary>
        /// Counts branch explorer uses the same way as AddCheckinOperation.
        /// </summary>
        public static void AddBranchExplorerOperation(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).BranchExplorersCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).BranchExplorersCount++;
            }
        }

        /// <summary>
        /// Counts merges the same way as AddCheckinOperation.
        /// </summary>
        public static void AddMergeOperation(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).MergesCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).MergesCount++;
            }
        }

        /// <summary>
        /// Counts changeset deletions per repository and per user. Byte and count reductions are
        /// recorded separately by RemoveChangeset and the other Remove methods.
        /// </summary>
        public static void AddDeletedChangesetOperation(
            RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            string user = CmCallContext.Current.GetUser().Data;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).DeletedChangesetsCount++;

                if (string.IsNullOrEmpty(user))
                    return;

                ServerPartialUsagePerUser.GetPartialUserUsage(
                    organization, user).DeletedChangesetsCount++;
            }
        }

        /// <summary>
        /// Overwrites instead of accumulating, so only the latest total reported in a period is
        /// kept. Example: calls with 5000 and then 4200 leave 4200.
        /// </summary>
        public static void SetPartialTreeTotalSize(
            string organization, RepId repId, long bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                organization, repId).PartialTreesTotalSize = (ulong)bytes;
            }
        }

        /// <summary>
        /// The uint amount is widened into a ulong sum, so no precision is lost in the addition.
        /// </summary>
        public static void AddCompleteTreeSize(
            string organization, RepId repId, uint bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).CompleteTreesSize += bytes;
            }
        }

        /// <summary>
        /// Like RemoveDataBytes, a removal accumulates in its own DeletedCompleteTreesSize field.
        /// </summary>
        public static void RemoveCompleteTreeSize(
            string organization, RepId repId, ulong bytes)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).DeletedCompleteTreesSize += bytes;
            }
        }

        /// <summary>
        /// Only flags the repository entry for the current organization; no counter changes.
        /// </summary>
        public static void RegisterNewRepository(RepId repId)
        {
            string organization = OrganizationContext.GetCurrentOrganization();

            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                organization, repId).bIsNew = true;
            }
        }

        /// <summary>
        /// Reading and clearing under the same lock means no update can slip in between and be
        /// lost.
        /// </summary>
        public static List<OrganizationPartialUsagePerRepository> GetPartialRepositoryUsages()
        {
            lock (mLock)
            {
                var usages = ServerPartialUsagePerRepository.GetPartialUsage();
                ServerPartialUsagePerRepository.ClearCurrentUsage();
                return usages;
            }
        }

        /// <summary>
        /// The per-user equivalent of GetPartialRepositoryUsages, also cleared as it is read.
        /// </summary>
        public static List<OrganizationPartialUsagePerUser> GetPartialUserUsages()
        {
            lock (mLock)
            {
                var usages = ServerPartialUsagePerUser.GetPartialUsage();
                ServerPartialUsagePerUser.ClearCurrentUsage();
                return usages;
            }
        }

        /// <summary>
        /// Branch, changeset, revision and large-file counts are net signed deltas for the period.
        /// For example, AddBranches with 3 followed by two RemoveBranch calls leaves +2 - wait, 3
        /// minus 2 leaves +1.
        /// </summary>
        public static void AddBranches(string organization, RepId repId, int count)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).BranchesCount += count;
            }
        }

        /// <summary>
        /// Removes exactly one branch, while RemoveRevisions and RemoveFilesOver100Mb take a count.
        /// </summary>
        public static void RemoveBranch(string organization, RepId repId)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).BranchesCount--;
            }
        }

        public static void AddChangesets(string organization, RepId repId, int count)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).ChangesetsCount += count;
            }
        }

        /// <summary>
        /// Decrements by one. The value can go below zero within a period when more changesets are
        /// removed than added.
        /// </summary>
        public static void RemoveChangeset(string organization, RepId repId)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).ChangesetsCount--;
            }
        }

        public static void AddRevisions(string organization, RepId repId, int count)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).RevisionsCount += count;
            }
        }

        public static void RemoveRevisions(string organization, RepId repId, int count)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).RevisionsCount -= count;
            }
        }

        /// <summary>
        /// No size check happens here; callers pass how many such files were added.
        /// </summary>
        public static void AddFilesOver100Mb(string organization, RepId repId, int count)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).FilesOver100MBCount += count;
            }
        }

        /// <summary>
        /// Subtracts the given count from the same signed field that AddFilesOver100Mb increases.
        /// </summary>
        public static void RemoveFilesOver100Mb(string organization, RepId repId, int count)
        {
            if (string.IsNullOrEmpty(organization))
                return;

            lock (mLock)
            {
                ServerPartialUsagePerRepository.GetPartialRepositoryUsage(
                        organization, repId).FilesOver100MBCount -= count;
            }
        }

        /// <summary>
        /// A single lock guards both the repository and user stores, so a call that updates both is
        /// applied as one step relative to the drains.
        /// </summary>
        static object mLock = new object();
    }
}

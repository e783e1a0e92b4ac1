/*
 * Plain data holders for usage deltas grouped by organization, broken down either by repository or
 * by user. OrganizationUsageMonitor receives lists of the two organization types from
 * ServerPartialUsage and hands each one to the per-repository or per-user usage file. Fields are
 * public and mutable, and the lists may be null.
 */
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Cloud
{
    public class OrganizationPartialUsagePerRepository
    {
        public string Organization;
        public List<RepositoryPartialUsage> RepositoryUsages;
        /// <summary>
        /// Transfer bytes not tied to any repository, kept apart from the entries in
        /// RepositoryUsages.
        /// </summary>
        public ulong NoRepositoryRelatedSentBytes;
        public ulong NoRepositoryRelatedReceivedBytes;

        /// <summary>
        /// A null list counts as zero, so logging can report the count without checking for null.
        /// </summary>
        public int RepositoryUsagesCount 
        {
            get { return RepositoryUsages == null ? 0 : RepositoryUsages.Count; } 
        }

        /// <summary>
        /// True only for a non-null list with at least one entry.
        /// </summary>
        public bool HasRepositoryUsages()
        {
            return 
                RepositoryUsages != null &&
                RepositoryUsages.Count > 0;
        }
    }

    public class RepositoryPartialUsage
    {
        public RepId RepId;
        public ulong PartialTreesTotalSize;
        public ulong CompleteTreesSize;
        public ulong DeletedCompleteTreesSize;
        public ulong DataSize;
        public ulong DeletedDataSize;
        public uint CheckinsCount;
        public uint PushesCount;
        public uint PullsCount;
        public uint DiffsCount;
        public uint MergesCount;
        public uint BranchExplorersCount;
        public uint DeletedChangesetsCount;
        /// <summary>
        /// These counts and FilesOver100MBCount are signed ints, unlike the unsigned operation
        /// counters, so they can hold a negative net change for a period.
        /// </summary>
        public int BranchesCount;
        public int ChangesetsCount;
        public int RevisionsCount;
        public int FilesOver100MBCount;
        public ulong SentBytes;
        public ulong ReceivedBytes;
        public bool bIsNew;
    }

    /// <summary>
    /// The per-user counterpart of OrganizationPartialUsagePerRepository, with the same null-list
    /// rules.
    /// </summary>
    public class OrganizationPartialUsagePerUser
    {
        public string Organization;
        public List<UserPartialUsage> UserUsages;

        public int UserUsagesCount
        {
            get { return UserUsages == null ? 0 : UserUsages.Count; }
        }

        public bool HasUserUsages()
        {
            return
                UserUsages != null &&
                UserUsages.Count > 0;
        }
    }

    /// <summary>
    /// Holds the same operation counters and transfer bytes as RepositoryPartialUsage, but has no
    /// size or item-count fields.
    /// </summary>
    public class UserPartialUsage
    {
        public string User;
        public uint CheckinsCount;
        public uint PushesCount;
        public uint PullsCount;
        public uint DiffsCount;
        public uint MergesCount;
        public uint BranchExplorersCount;
        public uint DeletedChangesetsCount;
        public ulong SentBytes;
        public ulong ReceivedBytes;
    }
}

/*
 * Plain field containers with no behaviour of their own: per-repository and per-user usage
 * counters of an organization, an organization-wide summary, and the database sizes of an
 * organization and its repositories. Sizes and byte counts use ulong and event counts use uint,
 * and every list starts empty, so a freshly created object can be read or appended to without null
 * checks.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Azure.Usage
{
    /// <summary>
    /// The stored usage totals of one organization (its usage.dat), one entry per repository.
    /// </summary>
    public class OrganizationUsagePerRepository
    {
        /// <summary>
        /// Starts as an empty list, so an organization with no repositories holds zero entries
        /// instead of null.
        /// </summary>
        public List<RepositoryUsage> RepositoryUsages = new List<RepositoryUsage>();
        public ulong RepositoriesDatabaseSize;
        public ulong NoRepositoryRelatedSentBytes;
        public ulong NoRepositoryRelatedReceivedBytes;
    }

    public class RepositoryUsage
    {
        /// <summary>
        /// Identifies which repository the counters below belong to.
        /// </summary>
        public RepId RepId;
        public ulong DatabaseSize;
        public ulong CompleteTreesSize;
        public ulong PartialTreesSize;
        public ulong DataSize;
        public uint CheckinsCount;
        public uint PushesCount;
        public uint PullsCount;
        public uint DiffsCount;
        public uint MergesCount;
        public uint BranchExplorersCount;
        public uint DeletedChangesetsCount;
        public uint BranchesCount;
        public uint ChangesetsCount;
        public uint RevisionsCount;
        public uint FilesOver100MBCount;
        public ulong SentBytes;
        public ulong ReceivedBytes;
    }

    /// <summary>
    /// The stored usage totals per user of one organization (its userusage.dat). Users and
    /// UserUsages are parallel lists.
    /// </summary>
    public class OrganizationUsagePerUser
    {
        /// <summary>
        /// Entry i of Users pairs with entry i of UserUsages, so any add or remove has to touch
        /// both lists at the same index.
        /// </summary>
        public List<string> Users = new List<string>();
        public List<UserUsage> UserUsages = new List<UserUsage>();
    }

    public class UserUsage
    {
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

    /// <summary>
    /// Three totals only, with no organization or repository field; which organization they belong
    /// to has to be tracked by the caller.
    /// </summary>
    public class OrganizationUsageSummary
    {
        public ulong DatabaseSize;
        public ulong DataSize;
        public ulong TreeSize;
    }

    /// <summary>
    /// The database sizes measured on disk for one organization.
    /// </summary>
    public class OrganizationDbSize
    {
        public string Organization;
        /// <summary>
        /// Set on its own, next to the per-repository entries below; nothing here computes it from
        /// them.
        /// </summary>
        public ulong RepositoriesUsedSizeInB;
        public List<RepositoryDbSize> RepositoryDbSizes = new List<RepositoryDbSize>();
    }

    public class RepositoryDbSize
    {
        public RepId RepositoryId;
        public ulong UsedSizeInB;
    }
}

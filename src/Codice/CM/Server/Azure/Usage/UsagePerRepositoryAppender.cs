/*
 * Folds usage reports into an organization's running totals, kept per repository and per user.
 * AppendPartialUsage adds a partial report, AppendDbSize overwrites measured database sizes,
 * RemoveRepositoryUsage and FreeRepositorySize adjust one repository, and
 * CalculateOrganizationSummary adds the sizes up. Repository entries are found or created through
 * GetOrAdd, so a repository first seen in a report gets a zeroed entry. Per-user totals live in
 * two lists that share indexes, and UsagePerUserAppender keeps them aligned.
 */
using Codice.CM.Common;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Azure.Usage
{
    /// <summary>
    /// Adds partial usage and measured sizes to the stored totals of an organization. Sizes never
    /// go below zero.
    /// </summary>
    public static class UsagePerRepositoryAppender
    {
        public static void AppendPartialUsage(
            OrganizationPartialUsagePerRepository partial,
            OrganizationUsagePerRepository usage)
        {
            // Traffic that belongs to no repository is added before the early return, so it counts
            // even when the report lists no repositories.
            usage.NoRepositoryRelatedSentBytes += partial.NoRepositoryRelatedSentBytes;
            usage.NoRepositoryRelatedReceivedBytes += partial.NoRepositoryRelatedReceivedBytes;

            if (!partial.HasRepositoryUsages())
                return;

            foreach (RepositoryPartialUsage repPartial in partial.RepositoryUsages)
            {
                RepositoryUsage rep = GetOrAdd(repPartial.RepId, usage);

                rep.PartialTreesSize += repPartial.PartialTreesTotalSize;
                // Additions are applied before deletions and only the result is clamped. With 100
                // stored, 20 added and 110 deleted, the result is 10. Subtracting first would
                // clamp to 0 and end at 20.
                rep.CompleteTreesSize = Subtract(
                    rep.CompleteTreesSize + repPartial.CompleteTreesSize,
                    repPartial.DeletedCompleteTreesSize);
                rep.DataSize = Subtract(
                    rep.DataSize + repPartial.DataSize, repPartial.DeletedDataSize);

                rep.CheckinsCount += repPartial.CheckinsCount;
                rep.PushesCount += repPartial.PushesCount;
                rep.PullsCount += repPartial.PullsCount;
                rep.DiffsCount += repPartial.DiffsCount;
                rep.MergesCount += repPartial.MergesCount;
                rep.BranchExplorersCount += repPartial.BranchExplorersCount;
                rep.DeletedChangesetsCount += repPartial.DeletedChangesetsCount;

                // These counts arrive as signed changes, so a repository can lose branches,
                // changesets or revisions; AddDelta keeps each result at zero or above.
                rep.BranchesCount = AddDelta(rep.BranchesCount, repPartial.BranchesCount);
                rep.ChangesetsCount = AddDelta(rep.ChangesetsCount, repPartial.ChangesetsCount);
                rep.RevisionsCount = AddDelta(rep.RevisionsCount, repPartial.RevisionsCount);
                rep.FilesOver100MBCount = AddDelta(
                    rep.FilesOver100MBCount, repPartial.FilesOver100MBCount);

                rep.SentBytes += repPartial.SentBytes;
                rep.ReceivedBytes += repPartial.ReceivedBytes;
            }
        }

        public static void AppendDbSize(
            OrganizationDbSize dbSize,
            OrganizationUsagePerRepository usage)
        {
            // Database sizes are measurements rather than increments, so they replace the stored
            // values; a repository missing from dbSize keeps its previous DatabaseSize.
            usage.RepositoriesDatabaseSize = dbSize.RepositoriesUsedSizeInB;

            foreach (RepositoryDbSize repDbSize in dbSize.RepositoryDbSizes)
                GetOrAdd(repDbSize.RepositoryId, usage).DatabaseSize = repDbSize.UsedSizeInB;
        }

        public static void RemoveRepositoryUsage(
            RepId repId,
            OrganizationUsagePerRepository usage)
        {
            // Removes every entry with that id, not just the first; an unknown id changes nothing.
            usage.RepositoryUsages.RemoveAll(r => r.RepId.Equals(repId));
        }

        public static void FreeRepositorySize(
            RepId repId,
            OrganizationUsagePerRepository usage,
            ulong freedSpace)
        {
            // A repository with no entry is ignored rather than created, and only DataSize
            // shrinks, clamped at zero.
            RepositoryUsage rep = usage.RepositoryUsages.Find(r => r.RepId.Equals(repId));
            if (rep == null)
                return;

            rep.DataSize = Subtract(rep.DataSize, freedSpace);
        }

        public static OrganizationUsageSummary CalculateOrganizationSummary(
            OrganizationUsagePerRepository usage)
        {
            OrganizationUsageSummary result = new OrganizationUsageSummary();
            // The organization-level database size is the starting value, and each repository's
            // own DatabaseSize is added to it; tree size is complete plus partial trees.
            result.DatabaseSize = usage.RepositoriesDatabaseSize;

            foreach (RepositoryUsage rep in usage.RepositoryUsages)
            {
                result.DatabaseSize += rep.DatabaseSize;
                result.DataSize += rep.DataSize;
                result.TreeSize += rep.CompleteTreesSize + rep.PartialTreesSize;
            }

            return result;
        }

        static RepositoryUsage GetOrAdd(RepId repId, OrganizationUsagePerRepository usage)
        {
            // Linear search by RepId. A new entry starts with every total at its default and is
            // appended to the list the caller is updating.
            RepositoryUsage rep = usage.RepositoryUsages.Find(r => r.RepId.Equals(repId));
            if (rep != null)
                return rep;

            rep = new RepositoryUsage();
            rep.RepId = repId;
            usage.RepositoryUsages.Add(rep);
            return rep;
        }

        static ulong Subtract(ulong value, ulong amount)
        {
            // Clamps instead of wrapping the unsigned value: Subtract(10, 15) is 0 and
            // Subtract(15, 10) is 5.
            return amount >= value ? 0 : value - amount;
        }

        static uint AddDelta(uint value, int delta)
        {
            // Widening to long keeps uint plus int from overflowing. Value 3 with delta -5 gives
            // -2, which is returned as 0; value 3 with delta 4 gives 7.
            long result = (long)value + delta;
            return result < 0 ? 0 : (uint)result;
        }
    }

    public static class UsagePerUserAppender
    {
        public static void AppendPartialUsage(
            OrganizationPartialUsagePerUser partial,
            OrganizationUsagePerUser usage)
        {
            if (!partial.HasUserUsages())
                return;

            foreach (UserPartialUsage userPartial in partial.UserUsages)
            {
                // Users and UserUsages are parallel lists, so the usage for Users[i] is
                // UserUsages[i]. A new user is appended to both at once, so its index is the last
                // one.
                int idx = usage.Users.IndexOf(userPartial.User);
                if (idx < 0)
                {
                    usage.Users.Add(userPartial.User);
                    usage.UserUsages.Add(new UserUsage());
                    idx = usage.Users.Count - 1;
                }

                UserUsage user = usage.UserUsages[idx];
                user.CheckinsCount += userPartial.CheckinsCount;
                user.PushesCount += userPartial.PushesCount;
                user.PullsCount += userPartial.PullsCount;
                user.DiffsCount += userPartial.DiffsCount;
                user.MergesCount += userPartial.MergesCount;
                user.BranchExplorersCount += userPartial.BranchExplorersCount;
                user.DeletedChangesetsCount += userPartial.DeletedChangesetsCount;
                user.SentBytes += userPartial.SentBytes;
                user.ReceivedBytes += userPartial.ReceivedBytes;
            }
        }
    }
}

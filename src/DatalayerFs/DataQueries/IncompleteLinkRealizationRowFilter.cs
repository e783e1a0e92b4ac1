/*
 * Removes, in place, the link realizations that point at things no longer stored: a link that does
 * not exist, or a source or destination object that does not exist. For the two interval
 * cherry-pick link names, the source is another link realization (an interval) rather than a
 * changeset. That interval counts as present only when both of its own ends exist as changesets.
 * The public method gathers link facts, splits the ids into changesets and intervals, checks them
 * against storage in one pass per file, and then drops each row that fails.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using Caches = DatalayerFs.Caches;
using FindConditions = DatalayerFs.FindConditions;
using Serializers = DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class IncompleteLinkRealizationRowFilter
    {
        internal static void FilterIncomplete(
            uint orgId,
            RepId repId,
            List<Serializers.LinkRealizationRow> linkReals,
            StorageFiles storageFiles)
        {
            // Returning early on an empty list avoids reading the links and names files.
            if (linkReals.Count == 0)
                return;

            HashSet<int> existingLinkIds = new HashSet<int>();
            HashSet<int> linkIdsWithIntervalSrc = new HashSet<int>();
            FillLinksInfo(orgId, repId, linkReals, storageFiles,
                existingLinkIds, linkIdsWithIntervalSrc);

            HashSet<int> involvedCsObjIds = new HashSet<int>();
            HashSet<int> involvedIntervalIds = new HashSet<int>();
            FillInvolvedCsetsAndIntervals(linkReals, linkIdsWithIntervalSrc,
                involvedCsObjIds, involvedIntervalIds);

            HashSet<int> existingCsObjIds = GetExistingLinkedObjects(
                orgId, repId, involvedCsObjIds, involvedIntervalIds, storageFiles);

            // Iterates backwards so that RemoveAt does not shift the rows that have not been
            // checked yet.
            for (int i = linkReals.Count - 1; i >= 0; i--)
            {
                Serializers.LinkRealizationRow lr = linkReals[i];
                if (!IsCompleted(ref lr, existingCsObjIds, existingLinkIds))
                    linkReals.RemoveAt(i);
            }
        }

        /// <summary>
        /// Fills existingLinkIds with every link found in the links file, and
        /// linkIdsWithIntervalSrc with those whose name is one of the two interval names.
        /// </summary>
        static void FillLinksInfo(
            uint orgId,
            RepId repId,
            List<Serializers.LinkRealizationRow> linkReals,
            StorageFiles storageFiles,
            HashSet<int> existingLinkIds,
            HashSet<int> linkIdsWithIntervalSrc)
        {
            HashSet<int> involvedLinkIds = new HashSet<int>();
            foreach (Serializers.LinkRealizationRow lr in linkReals)
                involvedLinkIds.Add(lr.LinkId);
            List<Serializers.LinkRow> links = Serializers.LinkReader.Read(
                new FindConditions.FindByLinkIds(involvedLinkIds),
                storageFiles.GetRepositoryLinksFile(orgId, repId));

            HashSet<string> linkNamesWithIntervalSrc = new HashSet<string>();
            linkNamesWithIntervalSrc.Add("intervalcherrypick");
            linkNamesWithIntervalSrc.Add("intervalcherrypicksubtractive");
            // The names are matched by offset in the link names file, and links refer to their
            // name through NameOffset.
            HashSet<long> linkNameOffsetsWithIntervalSrc =
                Serializers.Names.NameReader.ReadOffsets(
                    (val) => linkNamesWithIntervalSrc.Contains(val),
                    storageFiles.GetRepositoryLinkNamesFile(orgId, repId));

            foreach (Serializers.LinkRow link in links)
            {
                existingLinkIds.Add(link.Id);
                if (linkNameOffsetsWithIntervalSrc.Contains(link.NameOffset))
                    linkIdsWithIntervalSrc.Add(link.Id);
            }
        }

        /// <summary>
        /// The intervals' own endpoints join the changeset lookup first, so a single read of the
        /// changesets file covers them. The intervals are judged only afterwards, against the
        /// changesets that were found.
        /// </summary>
        static HashSet<int> GetExistingLinkedObjects(
            uint orgId, RepId repId,
            HashSet<int> csObjIds, HashSet<int> intervalIds,
            StorageFiles storageFiles)
        {
            List<Serializers.LinkRealizationRow> intervals =
                GetIntervals(orgId, repId, storageFiles, intervalIds);

            AddIntervalInvolvedCsets(intervals, csObjIds);

            HashSet<int> result = GetExistingCsetObjIds(orgId, repId, csObjIds, storageFiles);

            AddCompletedIntervals(intervals, result);
            
            return result;
        }

        /// <summary>
        /// A row is kept only if its link exists and both SrcId and DstId are in the combined set
        /// of existing changesets and completed intervals.
        /// </summary>
        static bool IsCompleted(
            ref Serializers.LinkRealizationRow link,
            HashSet<int> exisistingLinkedObjects,
            HashSet<int> existingLinks)
        {
            return existingLinks.Contains(link.LinkId) &&
                exisistingLinkedObjects.Contains(link.SrcId) && 
                exisistingLinkedObjects.Contains(link.DstId);
        }

        /// <summary>
        /// Adds an interval's id when both of its ends exist. For example, interval 50 from
        /// changeset 7 to 9 is added only when 7 and 9 were found, which in turn lets a cherry-pick
        /// row with SrcId 50 survive.
        /// </summary>
        static void AddCompletedIntervals(
            List<Serializers.LinkRealizationRow> intervals, HashSet<int> exisistingObjects)
        {
            foreach (Serializers.LinkRealizationRow interval in intervals)
                if (exisistingObjects.Contains(interval.SrcId) &&
                    exisistingObjects.Contains(interval.DstId))
                    exisistingObjects.Add(interval.Id);
        }

        /// <summary>
        /// Returns the Id of each changeset row found for the requested object ids. Ids with no row
        /// are simply absent.
        /// </summary>
        static HashSet<int> GetExistingCsetObjIds(
            uint orgId, RepId repId,
            HashSet<int> csObjIds,
            StorageFiles storageFiles)
        {
            List<Serializers.ChangesetRow> csets = Serializers.ChangesetReader.Read(
                new FindConditions.FindByChangesetObjectIds(csObjIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            HashSet<int> result = new HashSet<int>();
            foreach (Serializers.ChangesetRow cset in csets)
                result.Add(cset.Id);
            return result;
        }

        /// <summary>
        /// The destination is always treated as a changeset. The source is treated as an interval
        /// when the row's link has an interval name, and as a changeset otherwise.
        /// </summary>
        static void FillInvolvedCsetsAndIntervals(
            List<Serializers.LinkRealizationRow> linkReals,
            HashSet<int> linkIdsWithIntervalSrc,
            HashSet<int> csObjIds,
            HashSet<int> intervalIds)
        {
            foreach (Serializers.LinkRealizationRow link in linkReals)
            {
                csObjIds.Add(link.DstId);
                if (linkIdsWithIntervalSrc.Contains(link.LinkId))
                    intervalIds.Add(link.SrcId);
                else
                    csObjIds.Add(link.SrcId);
            }
        }

        static List<Serializers.LinkRealizationRow> GetIntervals(
            uint orgId, RepId repId,
            StorageFiles storageFiles,
            HashSet<int> intervalIds)
        {
            // Skips reading the link realizations file when no interval-sourced links are
            // involved.
            if (intervalIds.Count == 0)
                return new List<Serializers.LinkRealizationRow>(0);

            return Serializers.LinkRealizationReader.Read(
                new FindConditions.FindByLinkRealizationIds(intervalIds), 
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));
        }

        static void AddIntervalInvolvedCsets(
            List<Serializers.LinkRealizationRow> intervals, HashSet<int> csObjIds)
        {
            foreach (Serializers.LinkRealizationRow interval in intervals)
            {
                csObjIds.Add(interval.SrcId);
                csObjIds.Add(interval.DstId);
            }
        }
    }
}

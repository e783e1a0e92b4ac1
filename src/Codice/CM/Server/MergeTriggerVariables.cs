/*
 * Fills a dictionary with PLASTIC_MERGE_* variables that describe a merge for a trigger. Lookups
 * are batched first. All involved changeset ids are gathered and fetched in one call, then the
 * branch ids of those changesets, plus the destination branch, are fetched in one call. The branch
 * step reads the changeset index, so that order is required. Contributor specs are then built from
 * these two dictionaries, and an id that is not found gives an empty string rather than an error.
 * Values are added with IDictionary.Add, so a key that already exists in variables makes the call
 * throw.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class MergeTriggerVariables
    {
        /// <summary>
        /// Supplies repository data on demand: changeset and branch details for given ids, every
        /// label of a repository, and the server text used at the end of each spec.
        /// </summary>
        public interface IContributorExtendedInfo
        {
            List<ChangesetInfo> GetChangesetsInfo(RepId repId, List<long> csetIds);
            List<BranchInfo> GetBranchInfos(RepId repId, List<long> brIds);
            MarkerInfo[] GetLabels(RepId repId);
            string GetFullServer();
        }

        /// <summary>
        /// source must not be null, but result may be null, and then ancestor data falls back to
        /// source.ancestorCsetId.
        /// </summary>
        public static void FillMergeVariables(
            MergeSource source,
            MergeResult result,
            IDictionary variables,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            variables.Add("PLASTIC_MERGE_TYPE", GetMergeType(source.mergeOptions));

            Dictionary<long, ChangesetInfo> indexedCsets =
                GetIndexedChangesets(source, result, contributorExtendedInfo);

            Dictionary<long, BranchInfo> indexedBranches =
                GetIndexedBranches(source, indexedCsets, contributorExtendedInfo);

            variables.Add("PLASTIC_MERGE_SOURCE",
                GetMergeSourceContributor(source, result,
                    indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_DESTINATION",
                GetMergeDestinationContributor(source,
                    indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_BASE",
                GetMergeAncestors(source, result,
                    indexedCsets, indexedBranches, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_HAS_CONFLICTS", GetHasConflicts(result));

            variables.Add("PLASTIC_MERGE_HAS_WK_CHANGES", GetHasWkChanges(source));

            variables.Add("PLASTIC_MERGE_STRATEGY", GetStrategy(source));

            variables.Add("PLASTIC_MERGE_IS_FORCED", GetIsForced(source));

            variables.Add("PLASTIC_MERGE_SOURCE_LABELS",
                GetMergeSourceLabels(source, contributorExtendedInfo));

            variables.Add("PLASTIC_MERGE_IS_MERGE_TO", GetIsMergeTo(source));
        }

        /// <summary>
        /// Precedence is Merge, then Subtractive, then Cherrypick. Interval only changes the last
        /// two, so Cherrypick with Interval gives IntervalCherrypick. If none of these flags is
        /// set, the result is an empty string.
        /// </summary>
        static string GetMergeType(MergeOptions options)
        {
            if (IsMergeOptionSet(options, MergeOptions.Merge))
                return "Merge";

            if (IsMergeOptionSet(options, MergeOptions.Subtractive))
            {
                if (!IsMergeOptionSet(options, MergeOptions.Interval))
                    return "Subtractive";

                return "IntervalSubtractive";
            }

            if (IsMergeOptionSet(options, MergeOptions.Cherrypick))
            {
                if (!IsMergeOptionSet(options, MergeOptions.Interval))
                    return "Cherrypick";

                return "IntervalCherrypick";
            }

            return string.Empty;
        }

        /// <summary>
        /// In a subtractive merge with calculated ancestors, the first ancestor is reported as the
        /// source, while GetMergeAncestors reports srcCsetId as the base, which swaps the two
        /// roles.
        /// </summary>
        static string GetMergeSourceContributor(
            MergeSource source,
            MergeResult result,
            Dictionary<long, ChangesetInfo> indexedCsets,
            Dictionary<long, BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (IsMergeOptionSet(source.mergeOptions, MergeOptions.Subtractive)
                && IsAncestorCalculated(result))
            {
                return GetChangesetSpecFromCsetId(
                    source.repInfo,
                    result.AncestorCsetIds[0],
                    indexedCsets,
                    indexedBranches,
                    contributorExtendedInfo);
            }

            return GetChangesetSpecFromCsetId(
                source.repInfo,
                source.srcCsetId,
                indexedCsets,
                indexedBranches,
                contributorExtendedInfo);
        }

        /// <summary>
        /// A positive dstBrId means a merge to a branch, and the spec then uses that branch's head
        /// changeset instead of dstCsetId.
        /// </summary>
        static string GetMergeDestinationContributor(
            MergeSource source,
            Dictionary<long, ChangesetInfo> indexedCsets,
            Dictionary<long, BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (source.dstBrId > 0)
                return GetChangesetSpecFromBrId(
                    source.repInfo,
                    source.dstBrId,
                    indexedBranches,
                    contributorExtendedInfo);

            return GetChangesetSpecFromCsetId(
                source.repInfo,
                source.dstCsetId,
                indexedCsets,
                indexedBranches,
                contributorExtendedInfo);
        }

        /// <summary>
        /// With no calculated ancestors, source.ancestorCsetId is used, and -1 gives an empty
        /// string. Subtractive merges report srcCsetId. Several ancestors are joined with
        /// semicolons and unresolved ones are skipped: ancestors {5, 9} where 9 is not indexed give
        /// just the spec for 5.
        /// </summary>
        static string GetMergeAncestors(
            MergeSource source,
            MergeResult result,
            Dictionary<long, ChangesetInfo> indexedCsets,
            Dictionary<long, BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (!IsAncestorCalculated(result))
            {
                if (source.ancestorCsetId == -1)
                    return string.Empty;

                return GetChangesetSpecFromCsetId(
                    source.repInfo,
                    source.ancestorCsetId,
                    indexedCsets,
                    indexedBranches,
                    contributorExtendedInfo);
            }

            if (IsMergeOptionSet(source.mergeOptions, MergeOptions.Subtractive))
                return GetChangesetSpecFromCsetId(
                    source.repInfo,
                    source.srcCsetId,
                    indexedCsets,
                    indexedBranches,
                    contributorExtendedInfo);

            if (result.AncestorCsetIds.Length == 1)
                return GetChangesetSpecFromCsetId(
                    source.repInfo,
                    result.AncestorCsetIds[0],
                    indexedCsets,
                    indexedBranches,
                    contributorExtendedInfo);

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < result.AncestorCsetIds.Length; i++)
            {
                string csetSpec = GetChangesetSpecFromCsetId(
                    source.repInfo,
                    result.AncestorCsetIds[i],
                    indexedCsets,
                    indexedBranches,
                    contributorExtendedInfo);

                if (string.IsNullOrEmpty(csetSpec))
                    continue;

                builder.Append(csetSpec).Append(';');
            }

            if (builder.Length == 0)
                return string.Empty;

            // Drops the trailing semicolon left by the last append. The length check above
            // guarantees there is one to drop.
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        static string GetHasConflicts(MergeResult result)
        {
            return GetBooleanStr(HasConflicts(result));
        }

        static string GetHasWkChanges(MergeSource source)
        {
            return GetBooleanStr(HasWkChanges(source));
        }

        /// <summary>
        /// When several strategy flags are set, Recursive wins over Manual, and Manual wins over
        /// Weight.
        /// </summary>
        static string GetStrategy(MergeSource source)
        {
            if (IsMergeOptionSet(source.mergeOptions, MergeOptions.Recursive))
                return "Recursive";

            if (IsMergeOptionSet(source.mergeOptions, MergeOptions.Manual))
                return "Manual";

            if (IsMergeOptionSet(source.mergeOptions, MergeOptions.Weight))
                return "Weight";

            return string.Empty;
        }

        static string GetIsForced(MergeSource source)
        {
            return GetBooleanStr(
                IsMergeOptionSet(source.mergeOptions, MergeOptions.Forced));
        }

        /// <summary>
        /// Uses the same dstBrId &gt; 0 test that GetMergeDestinationContributor uses to pick a
        /// branch destination.
        /// </summary>
        static string GetIsMergeTo(MergeSource source)
        {
            return GetBooleanStr(source.dstBrId > 0);
        }

        static string GetBooleanStr(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Fetches every label in the repository and keeps those on srcCsetId. For example, labels
        /// BL1 on 10, BL2 on 12 and RC on 10 with source 10 give "BL1;RC".
        /// </summary>
        static string GetMergeSourceLabels(
            MergeSource source, IContributorExtendedInfo contributorExtendedInfo)
        {
            if (source.srcCsetId == -1)
                return string.Empty;

            MarkerInfo[] labels = contributorExtendedInfo.GetLabels(source.repInfo.Id);
            if (labels == null || labels.Length == 0)
                return string.Empty;

            StringBuilder builder = new StringBuilder();
            foreach (MarkerInfo label in labels)
            {
                if (label.Changeset != source.srcCsetId)
                    continue;

                builder.Append(label.Name).Append(';');
            }

            if (builder.Length == 0)
                return string.Empty;

            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        /// <summary>
        /// Returns empty for -1, for a changeset that was not fetched, or for a changeset whose
        /// branch was not fetched. Both of the last two depend on the ids gathered in
        /// GetInvolvedCsetIds and GetInvolvedBrIds.
        /// </summary>
        static string GetChangesetSpecFromCsetId(
            RepositoryInfo repInfo,
            long csId,
            Dictionary<long, ChangesetInfo> indexedCsets,
            Dictionary<long, BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (csId == -1)
                return string.Empty;

            ChangesetInfo csInfo;
            if (!indexedCsets.TryGetValue(csId, out csInfo))
                return string.Empty;

            BranchInfo brInfo;
            if (!indexedBranches.TryGetValue(csInfo.BranchId, out brInfo))
                return string.Empty;

            return BuildCsetSpec(repInfo, csId, brInfo, contributorExtendedInfo);
        }

        /// <summary>
        /// Takes the changeset from brInfo.Changeset, the branch's own changeset field, rather than
        /// from the caller.
        /// </summary>
        static string GetChangesetSpecFromBrId(
            RepositoryInfo repInfo,
            long brId,
            Dictionary<long, BranchInfo> indexedBranches,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            if (brId == -1)
                return string.Empty;

            BranchInfo brInfo;
            if (!indexedBranches.TryGetValue(brId, out brInfo))
                return string.Empty;

            return BuildCsetSpec(repInfo, brInfo.Changeset, brInfo, contributorExtendedInfo);
        }

        /// <summary>
        /// Produces text such as cs:12@br:/main/task@rep:myrep@repserver: followed by whatever
        /// GetFullServer returns. The interface is queried once per spec built.
        /// </summary>
        static string BuildCsetSpec(
            RepositoryInfo repInfo,
            long csId,
            BranchInfo br,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            return string.Format(
                "cs:{0}@br:{1}@rep:{2}@repserver:{3}",
                csId,
                br.BranchName,
                repInfo.Name,
                contributorExtendedInfo.GetFullServer());
        }

        /// <summary>
        /// If the same changeset appears more than once in the returned list, the later entry
        /// overwrites the earlier one.
        /// </summary>
        static Dictionary<long, ChangesetInfo> GetIndexedChangesets(
            MergeSource source,
            MergeResult result,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            List<long> involvedCsetIds = GetInvolvedCsetIds(source, result);

            List<ChangesetInfo> csInfos =
                contributorExtendedInfo.GetChangesetsInfo(source.repInfo.Id, involvedCsetIds);

            Dictionary<long, ChangesetInfo> result_cast =
                new Dictionary<long, ChangesetInfo>(csInfos.Count);

            foreach (ChangesetInfo csInfo in csInfos)
            {
                result_cast[csInfo.ChangesetId] = csInfo;
            }

            return result_cast;
        }

        /// <summary>
        /// srcCsetId is always added, even when it is -1. The destination changeset is left out for
        /// merges to a branch, because branch ids are resolved separately. Duplicate ids are not
        /// removed here.
        /// </summary>
        static List<long> GetInvolvedCsetIds(MergeSource source, MergeResult result)
        {
            List<long> result_cast = new List<long>();
            result_cast.Add(source.srcCsetId);
            if (source.dstCsetId != -1
                && source.dstBrId <= 0)
            {
                result_cast.Add(source.dstCsetId);
            }

            if (IsAncestorCalculated(result))
            {
                result_cast.AddRange(result.AncestorCsetIds);
                return result_cast;
            }

            if (source.ancestorCsetId == -1)
                return result_cast;

            result_cast.Add(source.ancestorCsetId);
            return result_cast;
        }

        static Dictionary<long, BranchInfo> GetIndexedBranches(
            MergeSource source,
            Dictionary<long, ChangesetInfo> indexedCsets,
            IContributorExtendedInfo contributorExtendedInfo)
        {
            List<long> involvedBrIds = GetInvolvedBrIds(source, indexedCsets);

            List<BranchInfo> brInfos = contributorExtendedInfo.GetBranchInfos(
                source.repInfo.Id, involvedBrIds);

            Dictionary<long, BranchInfo> result_cast =
                new Dictionary<long, BranchInfo>(brInfos.Count);

            foreach (BranchInfo brInfo in brInfos)
            {
                result_cast[brInfo.Id] = brInfo;
            }

            return result_cast;
        }

        /// <summary>
        /// The HashSet removes duplicates, so several changesets on one branch ask for it only
        /// once. Only a positive destination branch is added.
        /// </summary>
        static List<long> GetInvolvedBrIds(
            MergeSource source, Dictionary<long, ChangesetInfo> indexedCsets)
        {
            HashSet<long> ids = new HashSet<long>();
            if (source.dstBrId > 0)
                ids.Add(source.dstBrId);

            foreach (ChangesetInfo csInfo in indexedCsets.Values)
            {
                ids.Add(csInfo.BranchId);
            }

            return new List<long>(ids);
        }

        /// <summary>
        /// File conflicts, read-only xlink conflicts and the remaining directory conflicts count.
        /// Writable xlink conflicts and files modified on source do not.
        /// </summary>
        static bool HasConflicts(MergeResult result)
        {
            if (result == null || result.ResultConflicts == null)
                return false;

            if (result.ResultConflicts.FileConflicts.Count > 0)
                return true;

            if (result.ResultConflicts.ReadonlyXlinkConflicts.Count > 0)
                return true;

            return result.ResultConflicts.GetAllDirectoryConflictsWithoutXlinkConflicts().Count > 0;
        }

        /// <summary>
        /// Working-copy changes count only when the wkChanges object and its Data are both set.
        /// </summary>
        static bool HasWkChanges(MergeSource source)
        {
            return source.wkChanges != null && source.wkChanges.Data != null;
        }

        /// <summary>
        /// True only for a non-null result that holds at least one ancestor id. Every ancestor
        /// branch above tests this before reading AncestorCsetIds.
        /// </summary>
        static bool IsAncestorCalculated(MergeResult result)
        {
            return result != null
                && result.AncestorCsetIds != null
                && result.AncestorCsetIds.Length != 0;
        }

        /// <summary>
        /// Every bit of optionToCheck must be set. A combined mask therefore needs all of its
        /// flags, and a zero mask is always true.
        /// </summary>
        static bool IsMergeOptionSet(MergeOptions options, MergeOptions optionToCheck)
        {
            return (options & optionToCheck) == optionToCheck;
        }
    }
}

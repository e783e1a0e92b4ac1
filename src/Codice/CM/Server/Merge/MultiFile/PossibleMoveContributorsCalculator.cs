/*
 * Builds, for each language, the list of files that could take part in a move spread across
 * several files during a merge. For each language that has deleted-conflict candidates, it gathers
 * conflict and plain-difference candidates for source and destination. Each candidate is
 * registered with MergeItems to get an item id and becomes a MergeMoveContributor holding source,
 * base and destination paths and parsed trees. Trees are cached in ContributorTreeNodes by
 * revision id, so a revision is loaded and parsed once across all languages. A revision id of -1
 * stands for a missing side.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using Codice.Tree;
using Difference = Codice.CM.Common.Merge.Difference;
using DiffMoved = Codice.CM.Common.Merge.DiffMoved;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class PossibleMoveContributorsCalculator
    {
        /// <summary>
        /// Only languages present in the deleted-conflict dictionary appear in the result, and
        /// added candidates for other languages are ignored. Each language's list holds the source
        /// contributors first, then the destination ones.
        /// </summary>
        internal static Dictionary<Language, List<MergeMoveContributor>> CalculateByLanguage(
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidatesByLanguage,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidatesByLanguage,
            Dictionary<Language, AddedDifferenceCandidates> addedDifferenceCandidatesByLanguage,
            ContributorTreeNodes contributorTreeNodes,
            MergeItems mergeItems)
        {
            Dictionary<Language, List<MergeMoveContributor>> possibleMoveContributorsByLanguage =
                new Dictionary<Language, List<MergeMoveContributor>>();

            foreach (Language language in deletedConflictCandidatesByLanguage.Keys)
            {
                GetCandidatesForLanguage(language, deletedConflictCandidatesByLanguage,
                    addedConflictCandidatesByLanguage, addedDifferenceCandidatesByLanguage,
                    out List<MergeConflict> conflictCandidatesOnSrc,
                    out List<Difference> differencesCandidatesOnSrc,
                    out List<MergeConflict> conflictCandidatesOnDst,
                    out List<Difference> differencesCandidatesOnDst);

                List<MergeMoveContributor> result = new List<SemanticMerge.MultiFile.MergeMoveContributor>();

                result.AddRange(CalculatePossibleMoveContributorsOnSrc(
                    conflictCandidatesOnSrc, differencesCandidatesOnSrc,
                    contributorTreeNodes, mergeItems));
                result.AddRange(CalculatePossibleMoveContributorsOnDst(
                    conflictCandidatesOnDst, differencesCandidatesOnDst,
                    contributorTreeNodes, mergeItems));

                possibleMoveContributorsByLanguage.Add(language, result);
            }

            return possibleMoveContributorsByLanguage;
        }

        /// <summary>
        /// Conflicts go through the shared handler; plain differences on the source side take the
        /// base as their destination.
        /// </summary>
        static List<MergeMoveContributor> CalculatePossibleMoveContributorsOnSrc(
            List<MergeConflict> conflictCandidates,
            List<Difference> differenceCandidates,
            ContributorTreeNodes contributorTreeNodes,
            MergeItems mergeItems)
        {
            List<MergeMoveContributor> possibleMoveContributors =
                new List<MergeMoveContributor>();

            foreach (MergeConflict mergeConflict in conflictCandidates)
            {
                AddPossibleMoveContributor(
                    mergeConflict, contributorTreeNodes,
                    possibleMoveContributors, mergeItems);
            }

            foreach (Difference difference in differenceCandidates)
            {
                AddPossibleMoveContributorOnSrc(
                    difference, contributorTreeNodes,
                    possibleMoveContributors, mergeItems);
            }

            return possibleMoveContributors;
        }

        /// <summary>
        /// Mirrors the source variant: plain differences on the destination side take the base as
        /// their source.
        /// </summary>
        static List<MergeMoveContributor> CalculatePossibleMoveContributorsOnDst(
            List<MergeConflict> conflictCandidates,
            List<Difference> differenceCandidates,
            ContributorTreeNodes contributorTreeNodes,
            MergeItems mergeItems)
        {
            List<MergeMoveContributor> possibleMoveContributors =
                new List<MergeMoveContributor>();

            foreach (MergeConflict mergeConflict in conflictCandidates)
            {
                AddPossibleMoveContributor(
                    mergeConflict, contributorTreeNodes,
                    possibleMoveContributors, mergeItems);
            }

            foreach (Difference difference in differenceCandidates)
            {
                AddPossibleMoveContributorOnDst(
                    difference, contributorTreeNodes,
                    possibleMoveContributors, mergeItems);
            }

            return possibleMoveContributors;
        }

        /// <summary>
        /// Conflicts already registered in MergeItems are skipped, so a conflict that is a
        /// candidate on both source and destination yields one contributor.
        /// </summary>
        static void AddPossibleMoveContributor(
            MergeConflict mergeConflict,
            ContributorTreeNodes contributorTreeNodes,
            List<MergeMoveContributor> possibleMoveContributors,
            MergeItems mergeItems)
        {
            if (mergeItems.ContainsConflictItem(mergeConflict))
                return;

            long itemId = mergeItems.AddConflictItem(mergeConflict);

            // The base path and revision come from whichever side was not deleted, since a deleted
            // side has no path. If the source side is a delete, the destination side is used;
            // otherwise the source side is.
            Difference notDeletedDiff = mergeConflict.SrcDiff.Status == Difference.DiffNodeStatus.Deleted ?
                mergeConflict.DstDiff : mergeConflict.SrcDiff;

            long srcRevId;
            // A deleted side is represented by revision -1 and a null path.
            GetContributorInfo(mergeConflict.SrcDiff, out srcRevId, out string srcPath);

            long baseRevId = notDeletedDiff.Base.Id;
            string basePath = notDeletedDiff.Path;

            long dstRevId;
            GetContributorInfo(mergeConflict.DstDiff, out dstRevId, out string dstPath);

            AddPossibleMoveContributor(
                mergeConflict.GetRepId(), itemId, srcRevId, baseRevId, dstRevId,
                srcPath, basePath, dstPath, contributorTreeNodes, possibleMoveContributors);
        }

        /// <summary>
        /// Handles a change on the source side only, where the destination is taken to match the
        /// base. For a non-deleted difference with base revision 10, the contributor gets src = its
        /// own revision, base = 10 and dst = 10. For a delete, dst stays -1 with a null path.
        /// </summary>
        static void AddPossibleMoveContributorOnSrc(
            Difference difference,
            ContributorTreeNodes contributorTreeNodes,
            List<MergeMoveContributor> possibleMoveContributors,
            MergeItems mergeItems)
        {
            long itemId = mergeItems.AddSrcDifferenceItem(difference);
            long srcRevId = difference.RevInfo.Id;
            long baseRevId = difference.Base != null ? difference.Base.Id : -1;

            long dstRevId = -1;
            string srcPath = difference.Path;
            // For a move the base path is the path before the move; otherwise it equals the
            // current path.
            string basePath = ((difference is DiffMoved) ? ((DiffMoved)difference).SrcPath : difference.Path);
            string dstPath = null;

            if (difference.Status != Difference.DiffNodeStatus.Deleted)
            {
                dstRevId = baseRevId;
                dstPath = basePath;
            }

            AddPossibleMoveContributor(
                DifferenceRepId.Get(difference), itemId, srcRevId, baseRevId, dstRevId,
                srcPath, basePath, dstPath, contributorTreeNodes, possibleMoveContributors);
        }

        /// <summary>
        /// Handles a change on the destination side only, with the source set to the base. For a
        /// delete, the source stays -1 with a null path.
        /// </summary>
        static void AddPossibleMoveContributorOnDst(
            Difference difference,
            ContributorTreeNodes contributorTreeNodes,
            List<MergeMoveContributor> possibleMoveContributors,
            MergeItems mergeItems)
        {
            long itemId = mergeItems.AddDstDifferenceItem(difference);
            long srcRevId = -1;
            long baseRevId = difference.Base != null ? difference.Base.Id : -1;
            long dstRevId = difference.RevInfo.Id;

            string srcPath = null;
            string basePath = ((difference is DiffMoved) ? ((DiffMoved)difference).SrcPath : difference.Path);
            string dstPath = difference.Path;

            if (difference.Status != Difference.DiffNodeStatus.Deleted)
            {
                srcRevId = baseRevId;
                srcPath = basePath;
            }

            AddPossibleMoveContributor(
                DifferenceRepId.Get(difference), itemId, srcRevId, baseRevId, dstRevId,
                srcPath, basePath, dstPath, contributorTreeNodes, possibleMoveContributors);
        }

        /// <summary>
        /// The language is taken from the first non-null path among source, base and destination,
        /// and that one language is used to parse all three sides.
        /// </summary>
        static void AddPossibleMoveContributor(
            RepId repId, long itemId,
            long srcRevId, long baseRevId, long dstRevId,
            string srcPath, string basePath, string dstPath,
            ContributorTreeNodes contributorTreeNodes,
            List<MergeMoveContributor> possibleMoveContributors)
        {
            LanguageInfo languageInfo = LanguageInfo.GetLanguageInfo(
                srcPath ?? basePath ?? dstPath);

            TreeNodeWithEncoding srcTreeNode = GetTreeNode(
                repId, srcRevId, languageInfo, contributorTreeNodes);

            TreeNodeWithEncoding baseTreeNode = GetTreeNode(
               repId, baseRevId, languageInfo, contributorTreeNodes);

            TreeNodeWithEncoding dstTreeNode = GetTreeNode(
                repId, dstRevId, languageInfo, contributorTreeNodes);

            // When no result encoding can be derived from the three sides, the default encoding is
            // used.
            System.Text.Encoding resultEncoding =
                MergeEncodingCalculator.CalculateResultEncoding(
                    baseTreeNode.Encoding, srcTreeNode.Encoding, dstTreeNode.Encoding);

            MergeMoveContributor possibleMoveContributor = new MergeMoveContributor(
                itemId, DeclarationItemDescriptor.GetItemDescriptor(repId, itemId),
                srcPath, basePath, dstPath,
                srcTreeNode.Node, baseTreeNode.Node, dstTreeNode.Node,
                resultEncoding ?? Codice.Client.Common.EncodingManager.DefaultEncoding);

            possibleMoveContributors.Add(possibleMoveContributor);
        }

        /// <summary>
        /// Checks the cache first. On a miss it loads and parses the revision and stores the tree
        /// under revId alone, which includes -1 and its empty-content tree.
        /// </summary>
        static TreeNodeWithEncoding GetTreeNode(
            RepId repId,
            long revId,
            LanguageInfo languageInfo,
            ContributorTreeNodes contributorTreeNodes)
        {
            if (contributorTreeNodes.TryGetTreeNode(revId, out TreeNodeWithEncoding treeNode))
                return treeNode;

            treeNode = RevisionTreeNode.Get(repId, revId, languageInfo);
            contributorTreeNodes.AddTreeNode(revId, treeNode);
            return treeNode;
        }

        /// <summary>
        /// Describes one side of a conflict, giving -1 and a null path when that side is a delete.
        /// </summary>
        static void GetContributorInfo(
            Difference difference, out long objectId, out string path)
        {
            objectId = -1;
            path = null;

            if (difference.Status == Difference.DiffNodeStatus.Deleted)
                return;

            objectId = difference.RevInfo.Id;
            path = difference.Path;
        }

        /// <summary>
        /// Spreads the three per-language dictionaries into four lists; a dictionary without this
        /// language adds nothing. Deleted and added conflicts both go into the conflict lists,
        /// while added differences go into the difference lists.
        /// </summary>
        static void GetCandidatesForLanguage(
            Language language,
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidatesByLanguage,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidatesByLanguage,
            Dictionary<Language, AddedDifferenceCandidates> addedDifferenceCandidatesByLanguage,
            out List<MergeConflict> conflictCandidatesOnSrc,
            out List<Difference> differencesCandidatesOnSrc,
            out List<MergeConflict> conflictCandidatesOnDst,
            out List<Difference> differencesCandidatesOnDst)
        {
            conflictCandidatesOnSrc = new List<MergeConflict>();
            differencesCandidatesOnSrc = new List<Difference>();
            conflictCandidatesOnDst = new List<MergeConflict>();
            differencesCandidatesOnDst = new List<Difference>();

            if (deletedConflictCandidatesByLanguage.TryGetValue(
                language, out DeletedConflictCandidates deletedConflictCandidates))
            {
                conflictCandidatesOnSrc.AddRange(deletedConflictCandidates.DeletedOnSrc);
                conflictCandidatesOnDst.AddRange(deletedConflictCandidates.DeletedOnDst);
            }

            if (addedConflictCandidatesByLanguage.TryGetValue(
                language, out AddedConflictCandidates addedConflictCandidates))
            {
                conflictCandidatesOnSrc.AddRange(addedConflictCandidates.AddedOnSrc);
                conflictCandidatesOnDst.AddRange(addedConflictCandidates.AddedOnDst);
            }

            if (addedDifferenceCandidatesByLanguage.TryGetValue(
                language, out AddedDifferenceCandidates addedDifferenceCandidates))
            {
                differencesCandidatesOnSrc.AddRange(addedDifferenceCandidates.AddedOnSrc);
                differencesCandidatesOnDst.AddRange(addedDifferenceCandidates.AddedOnDst);
            }
        }
    }
}

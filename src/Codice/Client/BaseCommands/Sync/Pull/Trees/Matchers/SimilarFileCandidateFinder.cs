/*
 * Pairs a deleted file with an added file of the same extension whose contents or size are close
 * enough to count as the same file. AddAddedCandidates sorts added text and binary files into two
 * extension-keyed indexes. FindAddedFor rejects deleted nodes it cannot compare, picks the index
 * by the deleted file's type and filters by the allowed kind and parent name levels. It then
 * scores text candidates by diff through the two content providers and binary candidates by size,
 * under a limit that tightens as files grow. The winner is removed from its index so it is not
 * matched again.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class SimilarFileCandidateFinder
    {
        /// <summary>
        /// SameNameOnly demands an equal name, RenamedWithSameExtensionOnly demands the same parent
        /// and ignores levels, and SameExtensionOnly adds no name rule; the extension itself always
        /// matches because candidates come from the deleted file's extension bucket.
        /// </summary>
        internal enum AllowedCandidates
        {
            SameNameOnly,
            RenamedWithSameExtensionOnly,
            SameExtensionOnly
        }

        internal SimilarFileCandidateFinder(
            DiffOptions diffOptions,
            IPlasticCachedDownloader plasticDataDownloader)
        {
            mDiffOptions = diffOptions;

            // One comparable builder is shared by the deleted-side and added-side providers, so
            // both sides are prepared the same way.
            SimilarityMatcherTxtDiffComparableBuilder diffComparableBuilder =
                new SimilarityMatcherTxtDiffComparableBuilder(true);

            mDeletedTxtDiffProvider = new DeletedTxtDiffContentProvider(
                plasticDataDownloader, diffComparableBuilder);

            mAddedTxtDiffProvider = new AddedTxtDiffContentProvider(
                plasticDataDownloader, diffComparableBuilder);
        }

        internal void AddAddedCandidates(IEnumerable<TreeChangedNode> addedFilesCandidates)
        {
            foreach (TreeChangedNode addedFile in addedFilesCandidates)
            {
                // Nodes without revision info and symlinks are never indexed; types other than
                // text and binary files fall through and are dropped too.
                if (addedFile.RevInfo == null)
                    continue;

                if (addedFile.RevInfo.Type == EnumRevisionType.enSymLink)
                    continue;

                string extension = ExtensionProvider.GetExtension(addedFile.Name);

                if (addedFile.RevInfo.Type == EnumRevisionType.enTextFile)
                {
                    AddCandidate(addedFile, extension, mAddedTxtFilesByExtension);
                    continue;
                }

                if (addedFile.RevInfo.Type == EnumRevisionType.enBinaryFile)
                    AddCandidate(addedFile, extension, mAddedBinFilesByExtension);
            }
        }

        internal TreeChangedNode FindAddedFor(
            TreeChangedNode deleted, int lvlsToMatch, AllowedCandidates allowed)
        {
            // This happens when sync with git and restoring a pull of a new tree
            // in a normal workspace. In this case, deleting the
            // entire tree and matching with the new tree we can have found nodes
            // that lead to crash in FileSimilarityCalculator.
            if (deleted.RevInfo == null)
                return null;

            if (deleted.RevInfo.Type == EnumRevisionType.enSymLink)
                return null;

            // revinfo type of TreeNodes that are deleted and exist only in the source, is enUnknownType;
            if (deleted.RevInfo.Type == (EnumRevisionType)(int)EnumCommonRevisionType.enUnknownType)
                return null;

            bool isTxt = deleted.RevInfo.Type == EnumRevisionType.enTextFile;

            // Text files above the configured size limit are never matched here.
            if (isTxt && deleted.RevInfo.Size > mDiffOptions.TxtMatchingMaxAllowedSizeInBytes)
                return null;

            // Any non-text deleted node searches the binary index.
            Dictionary<string, IList<TreeChangedNode>> candidatesByExtension = isTxt ?
                mAddedTxtFilesByExtension : mAddedBinFilesByExtension;

            string extension = ExtensionProvider.GetExtension(deleted.Name);

            // Extension keys use the dictionary's default comparer, so casing must match exactly
            // as ExtensionProvider returns it.
            if (!candidatesByExtension.TryGetValue(extension, out IList<TreeChangedNode> extensionAdded))
                return null;

            IList<TreeChangedNode> candidates = GetValidCandidates(
               deleted, lvlsToMatch, allowed, extensionAdded);

            if (candidates.Count == 0)
                return null;

            TreeChangedNode bestCandidate = isTxt ?
                GetBestTxtCandidate(deleted, candidates) :
                GetBestBinCandidate(deleted, candidates);

            if (bestCandidate == null)
                return null;

            // Consuming the match, and dropping an emptied extension bucket, keeps one added file
            // from pairing with two deleted files.
            extensionAdded.Remove(bestCandidate);

            if (extensionAdded.Count == 0)
                candidatesByExtension.Remove(extension);

            return bestCandidate;
        }

        TreeChangedNode GetBestTxtCandidate(
            TreeChangedNode deleted,
            IList<TreeChangedNode> validCandidates)
        {
            // The deleted-side provider is reset before scoring a new deleted file, and the added
            // data for all candidates is downloaded in one go before the loop.
            mDeletedTxtDiffProvider.ResetDiffComparable();

            mAddedTxtDiffProvider.DownloadAllReusedRevisionData(validCandidates);

            TreeChangedNode best = null;
            // The threshold starts at the size-scaled limit and is lowered to each accepted score;
            // it is also passed to the calculator as its cap.
            double candidateMaxAllowedChanges = GetCandidateMaxAllowedChangesPerUnit(
                deleted.RevInfo.Size,
                mDiffOptions.TxtMatchingAllowedChangesPerUnit);

            foreach (TreeChangedNode candidate in validCandidates)
            {
                double candidateChangesPerUnit = FileSimilarityCalculator.GetTxtChangesPerUnit
                    <TreeChangedNode, TreeChangedNode>(
                    deleted,
                    candidate,
                    candidateMaxAllowedChanges,
                    mDeletedTxtDiffProvider,
                    mAddedTxtDiffProvider);

                if (candidateChangesPerUnit > candidateMaxAllowedChanges)
                    continue;

                // A tie with the current best is ignored, so the earliest candidate at the best
                // score wins; a first candidate scoring exactly the limit is still accepted.
                if (candidateChangesPerUnit == candidateMaxAllowedChanges && best != null)
                    continue;

                best = candidate;
                candidateMaxAllowedChanges = candidateChangesPerUnit;

                // A score of zero cannot be improved, so the search stops.
                if (candidateMaxAllowedChanges == 0)
                    return best;
            }

            return best;
        }

        TreeChangedNode GetBestBinCandidate(
            TreeChangedNode deleted,
            IList<TreeChangedNode> validCandidates)
        {
            // Same selection rule as the text search, but the score comes only from the two sizes.
            TreeChangedNode best = null;
            double candidateMaxAllowedChanges = GetCandidateMaxAllowedChangesPerUnit(
                deleted.RevInfo.Size,
                mDiffOptions.BinMatchingAllowedChangesPerUnit);

            foreach (TreeChangedNode candidate in validCandidates)
            {
                // note that we use the revinfo size (which is pointing at the base object)
                // instead of CheckinData, so compression is not a factor here
                double candidateChangesPerUnit = FileSimilarityCalculator.GetBinChangesPerUnit(
                    deleted.RevInfo.Size, candidate.CheckinData.Size, candidateMaxAllowedChanges);

                if (candidateChangesPerUnit > candidateMaxAllowedChanges)
                    continue;

                if (candidateChangesPerUnit == candidateMaxAllowedChanges && best != null)
                    continue;

                best = candidate;
                candidateMaxAllowedChanges = candidateChangesPerUnit;

                if (candidateMaxAllowedChanges == 0)
                    return best;
            }

            return best;
        }

        static IList<TreeChangedNode> GetValidCandidates(
            TreeChangedNode deleted,
            int lvlsToMatch,
            AllowedCandidates allowed,
            IList<TreeChangedNode> extensionAddedFiles)
        {
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode candidate in extensionAddedFiles)
            {
                if (!IsValidCandidate(deleted, candidate, lvlsToMatch, allowed))
                    continue;

                candidates.Add(candidate);
            }

            return candidates;
        }

        static bool IsValidCandidate(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            // No type check is made here because text and binary candidates already sit in
            // separate indexes.
            if (allowed == AllowedCandidates.RenamedWithSameExtensionOnly)
                return added.Parent == deleted.Parent;

            if (allowed == AllowedCandidates.SameNameOnly&&
                deleted.Name != added.Name)
                return false;

            // Zero levels skips parent name comparison; otherwise the calculator, capped at
            // lvlsToMatch, must report exactly that many levels.
            if (lvlsToMatch == 0)
                return true;

            return lvlsToMatch == MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(
                deleted, added, lvlsToMatch);
        }

        /// <summary>
        /// Creates the bucket for an extension on its first file, so no indexed bucket starts
        /// empty.
        /// </summary>
        static void AddCandidate(
            TreeChangedNode addeFile,
            string extension,
            Dictionary<string, IList<TreeChangedNode>> addedFilesByExtension)
        {
            if (!addedFilesByExtension.TryGetValue(extension, out IList<TreeChangedNode> added))
            {
                added = new List<TreeChangedNode>();
                addedFilesByExtension.Add(extension, added);
            }

            added.Add(addeFile);
        }

        /// <summary>
        /// Larger files get a stricter limit. Example with a limit of 0.4: 5000 bytes keeps 0.4,
        /// 50000 bytes gets 0.2, and 300000 bytes gets 0.1.
        /// </summary>
        static double GetCandidateMaxAllowedChangesPerUnit(long fileSize, double maxAllowedChangesPerUnit)
        {
            if (fileSize <= SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES)
                return maxAllowedChangesPerUnit;

            if(fileSize <= SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES)
                return maxAllowedChangesPerUnit / 2;

            return maxAllowedChangesPerUnit / 4;
        }

        /// <summary>
        /// Added text files by extension; the buckets shrink as FindAddedFor consumes matches and
        /// are removed when empty.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mAddedTxtFilesByExtension =
            new Dictionary<string, IList<TreeChangedNode>>();

        /// <summary>
        /// Same layout as the text index, for binary files.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mAddedBinFilesByExtension =
            new Dictionary<string, IList<TreeChangedNode>>();

        readonly DeletedTxtDiffContentProvider mDeletedTxtDiffProvider;
        readonly AddedTxtDiffContentProvider mAddedTxtDiffProvider;
        readonly DiffOptions mDiffOptions;

        const long SIZE_LIMIT_FOR_STANDARD_ALLOWED_CHANGES = 10240; // 10kB
        const long SIZE_LIMIT_FOR_BIG_FILES_ALLOWED_CHANGES = 201400; // 200kB
    }
}

/*
 * Solves conflicts that span several files, grouped as refactor groups, by running an automatic
 * multi-file semantic merge per group. For each group it gathers the move contributors whose item
 * ids belong to the group and gives each one a temporary result file. It merges them together,
 * then turns each result into a solved conflict, a pending delete or an upload. The caller's lists
 * are filled in place. A failure on any group stops processing and returns false, and entries
 * already added for earlier groups stay in the lists.
 */
using System.Text;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Client.Differences;
using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using Codice.Tree;
using Codice.Utils;
using DiffChanged = Codice.CM.Common.Merge.DiffChanged;
using FileConflict = Codice.CM.Common.Merge.FileConflict;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class MergeToMultiFileConflicts
    {
        /// <summary>
        /// Returns true when there is nothing to solve (a null result) or when every group merged,
        /// and false as soon as one group cannot be merged automatically.
        /// </summary>
        internal static bool TryToSolveMultiFileConflicts(
            MultiFileMergeTreeResult multiFileMergeResult,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<Common.RevisionInfo> revInfoToUpload,
            List<string> filesToUpload)
        {
            if (multiFileMergeResult == null)
                return true;

            foreach (MultiFileConflict multiFileConflict
                in multiFileMergeResult.MultiFileConflicts)
            {
                List<MergeMoveContributor> moveContributors = new List<MergeMoveContributor>();
                List<string> resultFiles = new List<string>();
                List<Encoding> resultEncodings = new List<Encoding>();

                //Also, we need to know extension to get the appropiate semantic parser
                //and be able to apply the semantic merge
                string extension = string.Empty;
                // Contributors are filtered from the list for the group's language by the group's
                // item ids. moveContributors, resultFiles and resultEncodings grow together, so
                // index i refers to the same contributor in all three.
                foreach (MergeMoveContributor moveContributor
                    in multiFileMergeResult.MoveContributors[multiFileConflict.RefactorGroup.Language])
                {
                    if (!multiFileConflict.RefactorGroup.ItemIds.Contains(moveContributor.ItemId))
                        continue;

                    moveContributors.Add(moveContributor);
                    resultFiles.Add(TempPath.GetTempFilePath());
                    resultEncodings.Add(moveContributor.ResultEncoding);

                    // The extension comes from the first contributor that has any path, trying
                    // source, then base, then destination.
                    if (string.IsNullOrEmpty(extension))
                        extension = Path.GetExtension(
                            moveContributor.SrcPath ?? moveContributor.BasePath ?? moveContributor.DstPath);
                }

                if (!SolveMultiFileConflict(
                    moveContributors, resultFiles, resultEncodings,
                    multiFileConflict.RefactorGroup.Language, extension))
                {
                    // On failure only this group's temporary files are deleted before returning.
                    TmpFSHelper.DeleteTmpFiles(resultFiles);
                    return false;
                }

                ApplyMultiFileConflictResult(
                    multiFileMergeResult, solvedFileConflicts,
                    revInfoToUpload, filesToUpload,
                    multiFileConflict, moveContributors, resultFiles);
            }

            return true;
        }

        /// <summary>
        /// Builds merged source, destination and base trees from all the contributors and parses
        /// them with the semantic parser for the language and extension. The merge writes one
        /// result per contributor into resultPaths, using the matching encoding at the same index.
        /// </summary>
        static bool SolveMultiFileConflict(
            List<MergeMoveContributor> moveContributors,
            List<string> resultPaths,
            List<Encoding> resultEncodings,
            Language language,
            string extension)
        {
            MultiFileDifferencesCalculator.BuildMultiFileTreeNodes(moveContributors,
                out TreeNode srcMergeNode, out TreeNode dstMergeNode, out TreeNode baseNode);

            SemanticMergeSource mergeSource = new SemanticMergeSource(
                SemanticParserCache.GetSemanticParser(new LanguageInfo(
                    language, extension)));

            mergeSource.Initialize(dstMergeNode, srcMergeNode, baseNode);

            return AutomaticSemanticMergeMultiFile.Merge(
                mergeSource, resultPaths, resultEncodings, language,
                ComparisonMethodTypes.IgnoreEolWhiteSpaces,
                new TextComparer.Settings(4, false));
        }

        /// <summary>
        /// Walks the contributors by index, finds each one's conflict by item id and decides what
        /// happens to its merged file.
        /// </summary>
        static void ApplyMultiFileConflictResult(
            MultiFileMergeTreeResult multiFileMergeResult,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<Common.RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            MultiFileConflict multiFileConflict,
            List<MergeMoveContributor> moveContributors,
            List<string> resultFiles)
        {
            for (int i = 0; i < moveContributors.Count; i++)
            {
                multiFileConflict.Conflicts.TryGetValue(
                    moveContributors[i].ItemId, out MergeConflict mergeConflict);

                // When the source side is a delete, the delete is queued to apply and the merged
                // file is discarded.
                if (mergeConflict.SrcDiff != null &&
                    mergeConflict.SrcDiff.Status == Common.Merge.Difference.DiffNodeStatus.Deleted)
                {
                    multiFileMergeResult.Conflicts.DeletesToApply.Add(mergeConflict.SrcDiff);
                    TmpFSHelper.DeleteTmpFile(resultFiles[i]);
                    continue;
                }

                // When the destination side is a delete, nothing is queued and the merged file is
                // discarded.
                if (mergeConflict.DstDiff != null &&
                    mergeConflict.DstDiff.Status == Common.Merge.Difference.DiffNodeStatus.Deleted)
                {
                    TmpFSHelper.DeleteTmpFile(resultFiles[i]);
                    continue;
                }

                IntermediateFileConflict intermediateFileConflict =
                    BuildIntermediateFileConflict(mergeConflict, resultFiles[i]);

                solvedFileConflicts.Add(intermediateFileConflict);

                // When the merged content hashes the same as the destination revision, the
                // conflict still counts as solved but needs no upload, so the temporary file is
                // dropped.
                if (mergeConflict.DstDiff != null &&
                    intermediateFileConflict.ResultRevision.Hash == mergeConflict.DstDiff.RevInfo.Hash)
                {
                    TmpFSHelper.DeleteTmpFile(resultFiles[i]);
                    continue;
                }

                // Otherwise the result revision and its file are added at the same position in
                // both upload lists.
                revInfoToUpload.Add(intermediateFileConflict.ResultRevision);
                filesToUpload.Add(resultFiles[i]);
            }
        }

        /// <summary>
        /// A conflict with only one side present is a plain change on that side and becomes a
        /// one-sided conflict. A conflict with both sides is handled as a regular file conflict.
        /// </summary>
        static IntermediateFileConflict BuildIntermediateFileConflict(
            MergeConflict conflict, string resultFile)
        {
            if (conflict.SrcDiff == null)
                return BuildIntermediateFileConflictForDifference(
                    (DiffChanged)conflict.DstDiff, resultFile);

            if (conflict.DstDiff == null)
                return BuildIntermediateFileConflictForDifference(
                    (DiffChanged)conflict.SrcDiff, resultFile);

            return MergeToFileConflicts.BuildIntermediateFileConflict(
                (FileConflict)conflict, resultFile);
        }

        /// <summary>
        /// The result revision is a clone of the changed revision, with size and hash recomputed
        /// from the merged file. The opposite side is built from the base revision, or from the
        /// changed revision when there is no base, and keeps the same path, parent and status.
        /// </summary>
        static IntermediateFileConflict BuildIntermediateFileConflictForDifference(
            DiffChanged src, string resultFile)
        {
            Common.RevisionInfo resultRevision = Common.RevisionInfoCloner.CloneRevision(src.RevInfo);
            MergeToFiles.CalcFileInfo(resultFile, out resultRevision.Size, out resultRevision.Hash);

            DiffChanged dst = new DiffChanged(
                src.Base ?? src.RevInfo,
                -1, src.Path, src.ParentItemId,
                src.Status);

            IntermediateFileConflict fileConflict = new IntermediateFileConflict(src, dst);
            fileConflict.SetResultRevision(resultRevision);

            return fileConflict;
        }
    }
}

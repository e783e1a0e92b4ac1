/*
 * Sorts semantic merge conflicts by language into candidates for later delete and add analysis.
 * The public entry point first handles modified/modified file conflicts. For each one it writes
 * the three revisions to temporary files, asks a processor for semantic merge data, records the
 * parsed trees in the shared ContributorTreeNodes, and fills both the deleted and the added
 * candidate dictionaries. It then handles delete/change and change/delete conflicts, which only
 * fill the deleted dictionary. Per-language buckets are created on first use, so a language key
 * appears only once a conflict is added for it.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.Tree;
using ChangeDeleteConflict = Codice.CM.Common.Merge.ChangeDeleteConflict;

namespace Codice.CM.Server.Merge.MultiFile
{
    public static class DeletedConflictCandidatesCalculator
    {
        /// <summary>
        /// Uses the built-in processor. addedConflictCandidates and contributorTreeNodes are filled
        /// in place, while the deleted candidates come back as the return value.
        /// </summary>
        internal static Dictionary<Language, DeletedConflictCandidates> CalculateByLanguage(
            MergeTreeResult conflictsSet,
            Settings textSettings,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidates,
            ContributorTreeNodes contributorTreeNodes)
        {
            return CalculateByLanguage(
                conflictsSet,
                textSettings,
                new ModifiedModifiedConflictProcessor(),
                addedConflictCandidates,
                contributorTreeNodes);
        }

        public static Dictionary<Language, DeletedConflictCandidates> CalculateByLanguage(
            MergeTreeResult conflictsSet,
            Settings textSettings,
            IModifiedModifiedConflictProcessor conflictProcessor,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidates,
            ContributorTreeNodes contributorTreeNodes)
        {
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates = new Dictionary<Language, DeletedConflictCandidates>();

            // With no conflict of any kind, an empty dictionary is returned and the caller's added
            // candidates and tree nodes are left untouched.
            if (conflictsSet.FileConflicts.Count == 0 &&
                conflictsSet.DeleteChangeConflicts.Count == 0 &&
                conflictsSet.ChangeDeleteConflicts.Count == 0)
                return deletedConflictCandidates;

            // Modified/modified conflicts are the only source of added candidates and tree nodes;
            // the two later calls only add deleted candidates.
            CalculateConflictCandidatesByLanguageForModifiedModified(
                conflictsSet.FileConflicts,
                textSettings,
                conflictProcessor,
                deletedConflictCandidates,
                addedConflictCandidates,
                contributorTreeNodes);

            // Delete/change and change/delete conflicts go through the same routine; each
            // conflict's IsChangeDelete flag, not the list it came from, decides the side.
            CalculateConflictCandidatesByLanguageForDeleted(
                conflictsSet.DeleteChangeConflicts,
                deletedConflictCandidates);

            CalculateConflictCandidatesByLanguageForDeleted(
                conflictsSet.ChangeDeleteConflicts,
                deletedConflictCandidates);

            return deletedConflictCandidates;
        }

        static void CalculateConflictCandidatesByLanguageForModifiedModified(
            MergeConflictArray fileConflicts,
            Settings textSettings,
            IModifiedModifiedConflictProcessor conflictProcessor,
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidates,
            ContributorTreeNodes contributorTreeNodes)
        {
            foreach (FileConflict conflict in fileConflicts)
            {
                // Non-semantic conflicts are skipped before any file is written; the language is
                // taken from the source path.
                if (!SemanticChecker.IsSemanticConflict(conflict))
                    continue;

                LanguageInfo languageInfo = LanguageInfo.GetLanguageInfo(conflict.Src.Path);

                string extension = languageInfo.Extension;
                // These generated paths give the finally block something to delete for any write
                // below that throws before its real path is assigned; each successful write
                // replaces the variable with the path it returned.
                string basePath = TmpFSHelper.GetTmpFilePathWithExtension(extension);
                string dstPath = TmpFSHelper.GetTmpFilePathWithExtension(extension);
                string srcPath = TmpFSHelper.GetTmpFilePathWithExtension(extension);

                try
                {
                    basePath = DataFromDB.WriteToTemporaryFile(conflict.GetRepId(), conflict.Base.Id);
                    dstPath = DataFromDB.WriteToTemporaryFile(conflict.GetRepId(), conflict.Dst.RevInfo.Id);
                    srcPath = DataFromDB.WriteToTemporaryFile(conflict.GetRepId(), conflict.Src.RevInfo.Id);

                    ModifiedModifiedConflictData conflictData = conflictProcessor.GetConflictData(
                        basePath, dstPath, srcPath, languageInfo, textSettings);

                    // A null result skips this conflict (the built-in processor returns null on
                    // parse or rebuild errors); the continue still runs the finally block, so the
                    // temp files are removed.
                    if (conflictData == null)
                        continue;

                    // Encodings are read here because the temp files are deleted in the finally
                    // block right after.
                    contributorTreeNodes.AddTreeNodesFromConflict(
                        conflict,
                        conflictData.Trees,
                        FileEncoding.Get(basePath),
                        FileEncoding.Get(srcPath),
                        FileEncoding.Get(dstPath));

                    // Each flag is tested on its own, so one conflict can land in up to four
                    // lists; the built-in processor never sets both the deleted and the added flag
                    // for the same side.
                    if (conflictData.HasDeletedConflictOnSrc)
                        AddConflictCandidateDeletedOnSrc(conflict, languageInfo.Language, deletedConflictCandidates);

                    if (conflictData.HasAddedDifferenceOnSrc)
                        AddConflictCandidateAddedOnSrc(conflict, languageInfo.Language, addedConflictCandidates);

                    if (conflictData.HasDeletedConflictOnDst)
                        AddConflictCandidateDeletedOnDst(conflict, languageInfo.Language, deletedConflictCandidates);

                    if (conflictData.HasAddedDifferenceOnDst)
                        AddConflictCandidateAddedOnDst(conflict, languageInfo.Language, addedConflictCandidates);
                }
                finally
                {
                    TmpFSHelper.DeleteTmpFile(basePath);
                    TmpFSHelper.DeleteTmpFile(dstPath);
                    TmpFSHelper.DeleteTmpFile(srcPath);
                }
            }
        }

        static void CalculateConflictCandidatesByLanguageForDeleted(
            MergeConflictArray conflicts,
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates)
        {
            // The cast assumes every element of both lists passed in is a ChangeDeleteConflict.
            foreach (ChangeDeleteConflict conflict in conflicts)
            {
                if (!SemanticChecker.IsSemanticConflict(conflict))
                    continue;

                LanguageInfo languageInfo = LanguageInfo.GetLanguageInfo(conflict.SrcDiff.Path);

                // Change/delete conflicts are recorded as deleted on the destination; every other
                // conflict here is recorded as deleted on the source.
                if (conflict.IsChangeDelete)
                {
                    AddConflictCandidateDeletedOnDst(conflict, languageInfo.Language, deletedConflictCandidates);
                    continue;
                }

                AddConflictCandidateDeletedOnSrc(conflict, languageInfo.Language, deletedConflictCandidates);
            }
        }

        static void AddConflictCandidateDeletedOnSrc(
            MergeConflict conflict,
            Language language,
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates)
        {
            var conflictCandidates = GetConflictCandidates(language, deletedConflictCandidates);
            conflictCandidates.DeletedOnSrc.Add(conflict);
        }

        static void AddConflictCandidateDeletedOnDst(
            MergeConflict conflict,
            Language language,
            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates)
        {
            var conflictCandidates = GetConflictCandidates(language, deletedConflictCandidates);
            conflictCandidates.DeletedOnDst.Add(conflict);
        }

        static void AddConflictCandidateAddedOnSrc(
            MergeConflict conflict,
            Language language,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidates)
        {
            var conflictCandidates = GetConflictCandidates(language, addedConflictCandidates);
            conflictCandidates.AddedOnSrc.Add(conflict);
        }

        static void AddConflictCandidateAddedOnDst(
            MergeConflict conflict,
            Language language,
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidates)
        {
            var conflictCandidates = GetConflictCandidates(language, addedConflictCandidates);
            conflictCandidates.AddedOnDst.Add(conflict);
        }

        /// <summary>
        /// Returns the bucket for the language, creating and storing an empty one on first use so
        /// callers can add to it directly.
        /// </summary>
        static DeletedConflictCandidates GetConflictCandidates(
            Language language, Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates)
        {
            DeletedConflictCandidates conflictCandidates;

            if (!deletedConflictCandidates.TryGetValue(language, out conflictCandidates))
            {
                conflictCandidates = new DeletedConflictCandidates();
                deletedConflictCandidates.Add(language, conflictCandidates);
            }

            return conflictCandidates;
        }

        /// <summary>
        /// Same get-or-create lookup as above, for the added-candidate dictionary.
        /// </summary>
        static AddedConflictCandidates GetConflictCandidates(
            Language language, Dictionary<Language, AddedConflictCandidates> addedConflictCandidates)
        {
            AddedConflictCandidates conflictCandidates;

            if (!addedConflictCandidates.TryGetValue(language, out conflictCandidates))
            {
                conflictCandidates = new AddedConflictCandidates();
                addedConflictCandidates.Add(language, conflictCandidates);
            }

            return conflictCandidates;
        }

        /// <summary>
        /// Runs a full semantic merge of the three revisions and reduces its result to four flags
        /// plus the parsed trees.
        /// </summary>
        private class ModifiedModifiedConflictProcessor : IModifiedModifiedConflictProcessor
        {
            ModifiedModifiedConflictData IModifiedModifiedConflictProcessor.GetConflictData(
                string basePath,
                string dstPath,
                string srcPath,
                LanguageInfo languageInfo,
                Settings textSettings)
            {
                // Contributors are built in base, src, dst order, while the interface method
                // receives dst before src.
                List<SemanticMergeSource.ItemContributors> contributors = AutomaticSemanticMerge.BuildContributors(basePath, srcPath, dstPath);

                IParser parser = SemanticParserCache.GetSemanticParser(languageInfo);
                SemanticMergeSource source = new SemanticMergeSource(contributors, parser);

                // Files that failed to parse or rebuild yield no data at all rather than partial
                // flags.
                if (source.ErrorContainer.HasUnparsedFiles() || source.ErrorContainer.HasUnrebuiltFiles())
                    return null;

                IFormatter formatter = FormatterFactory.GetFormatter(languageInfo.Language);

                SemanticMergeResult smr = AutomaticSemanticMerge.CalculateMerge(
                    source, false, textSettings, formatter);

                // The source side counts as a deleted conflict when any of these four result lists
                // is non-empty; for example, one entry in DeletedModified is enough.
                bool hasDeletedConflictOnSrc =
                    smr.DeletedAdded.Count > 0 || smr.DeletedModified.Count > 0 ||
                    smr.DeletedMoved.Count > 0 || smr.DeletedMovedSource.Count > 0;

                bool hasDeletedConflictOnDst =
                    smr.AddedDeleted.Count > 0 || smr.ModifiedDeleted.Count > 0 ||
                    smr.MovedDeleted.Count > 0 || smr.MovedSourceDeleted.Count > 0;

                // When some deletes were discarded while others were applied, both sides are
                // marked, even if the four-list checks above found nothing.
                if (smr.DiscardedDeleted.Count > 0 && smr.DeletesApplied.Count > 0)
                {
                    hasDeletedConflictOnSrc = true;
                    hasDeletedConflictOnDst = true;
                }

                // Added differences are computed only for a side without a deleted conflict. For
                // example, with DeletedMoved non-empty the source diff tree is never built and
                // hasAddedDifferenceOnSrc stays false.
                bool hasAddedDifferenceOnSrc = false;
                if (!hasDeletedConflictOnSrc)
                {
                    // Compares base with source using the source's manual matches; only whether
                    // any added node exists is kept.
                    DiffTree diffSrc = new DiffTree(source.BaseTree, source.SrcTree, textSettings, formatter, source.SrcManualMatches);
                    diffSrc.Diff();

                    hasAddedDifferenceOnSrc = diffSrc.Differences.Added.Count > 0;
                }

                bool hasAddedDifferenceOnDst = false;
                if (!hasDeletedConflictOnDst)
                {
                    DiffTree diffDst = new DiffTree(source.BaseTree, source.DstTree, textSettings, formatter, source.DstManualMatches);

                    diffDst.Diff();
                    hasAddedDifferenceOnDst = diffDst.Differences.Added.Count > 0;
                }

                return new ModifiedModifiedConflictData(
                    source.Trees,
                    hasDeletedConflictOnSrc,
                    hasDeletedConflictOnDst,
                    hasAddedDifferenceOnSrc,
                    hasAddedDifferenceOnDst);
            }
        }

        /// <summary>
        /// Takes the three temp file paths; returning null makes the calculator skip that conflict
        /// entirely.
        /// </summary>
        public interface IModifiedModifiedConflictProcessor
        {
            ModifiedModifiedConflictData GetConflictData(
                string basePath,
                string dstPath,
                string srcPath,
                LanguageInfo languageInfo,
                Settings textSettings);
        }

        /// <summary>
        /// Result of one modified/modified analysis; setters are private, so values are fixed at
        /// construction.
        /// </summary>
        public class ModifiedModifiedConflictData
        {
            internal SemanticMergeSource.FileTrees Trees { get; private set; }
            internal bool HasDeletedConflictOnSrc { get; private set; }
            internal bool HasDeletedConflictOnDst { get; private set; }
            internal bool HasAddedDifferenceOnSrc { get; private set; }
            internal bool HasAddedDifferenceOnDst { get; private set; }

            public ModifiedModifiedConflictData(
                SemanticMergeSource.FileTrees trees,
                bool hasDeletedConflictOnSrc,
                bool hasDeletedConflictOnDst,
                bool hasAddedDifferenceOnSrc,
                bool hasAddedDifferenceOnDst)
            {
                Trees = trees;
                HasDeletedConflictOnSrc = hasDeletedConflictOnSrc;
                HasDeletedConflictOnDst = hasDeletedConflictOnDst;
                HasAddedDifferenceOnSrc = hasAddedDifferenceOnSrc;
                HasAddedDifferenceOnDst = hasAddedDifferenceOnDst;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Merges a file by its declarations with no one to ask: the result is written only when
    /// every conflict could be solved on its own.
    /// </summary>
    public static class AutomaticSemanticMerge
    {
        /// <summary>
        /// Returns false, writing nothing, when a conflict is left for the user. Throws when the
        /// language has no parser here or a contributor has parse errors, so the caller can fall
        /// back to a text merge.
        /// </summary>
        public static bool Merge(
            string basePath,
            string srcPath,
            string dstPath,
            string resultPath,
            Language language,
            ComparisonMethodTypes comparisonMethod,
            TextComparer.Settings textSettings)
        {
            List<SemanticMergeSource.ItemContributors> contributors =
                BuildContributors(basePath, srcPath, dstPath);

            IParser parser = SemanticParserCache.GetSemanticParser(
                new LanguageInfo(language, Path.GetExtension(srcPath)));

            if (parser == null)
                throw new Exception(string.Format(
                    "No parser is available for {0} files", language.GetName()));

            SemanticMergeSource mergeSource = new SemanticMergeSource(contributors, parser);

            if (mergeSource.HasErrors)
                throw new Exception(string.Format(
                    "The {0} parser found errors in the contributors of {1}",
                    language.GetName(), srcPath));

            IFormatter formatter = FormatterFactory.GetFormatter(language);

            SemanticMergeResult mergeResult = CalculateMerge(
                mergeSource, true, textSettings, formatter);

            if (mergeResult.GetUnsolvedConflicts().Count > 0)
            {
                mLog.DebugFormat("{0} conflicts left to solve merging {1}",
                    mergeResult.GetUnsolvedConflicts().Count, srcPath);
                return false;
            }

            ResultTreeBuilder resultTreeBuilder = new ResultTreeBuilder(
                mergeSource,
                resultPath,
                ResultEncoding.Get(contributors[0]),
                textSettings,
                formatter);

            GenerateResultFile(resultTreeBuilder, mergeResult, language);

            return true;
        }

        public static List<SemanticMergeSource.ItemContributors> BuildContributors(
            string basePath, string srcPath, string dstPath)
        {
            SemanticMergeSource.ItemContributors contributors =
                new SemanticMergeSource.ItemContributors();

            contributors.Base = BuildFileInfo(basePath);
            contributors.Src = BuildFileInfo(srcPath);
            contributors.Dst = BuildFileInfo(dstPath);

            return new List<SemanticMergeSource.ItemContributors>() { contributors };
        }

        /// <summary>
        /// Finds the conflicts and the operations to apply; with bMergeDeclarations, the
        /// declarations changed on both sides are text-merged where that merges cleanly.
        /// </summary>
        public static SemanticMergeResult CalculateMerge(
            SemanticMergeSource mergeSource,
            bool bMergeDeclarations,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            MergeResolver resolver = new MergeResolver(
                mergeSource,
                bMergeDeclarations,
                textSettings,
                formatter,
                new Automatic3WayMergeExecutor());

            return resolver.CalculateMerge();
        }

        /// <summary>
        /// Applies the source operations on the destination tree and saves it.
        /// </summary>
        public static void GenerateResultFile(
            ResultTreeBuilder resultTreeBuilder,
            SemanticMergeResult mergeResult,
            Language language)
        {
            resultTreeBuilder.BuildResultTree(
                mergeResult.OperationsToApply,
                mergeResult.ModifiedModified,
                language);

            resultTreeBuilder.SaveResult();
        }

        static SemanticMergeFileInfo BuildFileInfo(string path)
        {
            SemanticMergeFileInfo result = new SemanticMergeFileInfo();
            result.FileName = path;
            result.Encoding = FileEncoding.Get(path);
            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("AutomaticSemanticMerge");
    }
}

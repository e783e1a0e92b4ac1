/*
 * Runs an automatic semantic merge whose result spans several files and writes the output only
 * when every conflict was solved. The merge is computed once with the formatter for the language.
 * If any unsolved conflict remains, it returns false before anything is written. Otherwise a
 * MultiFileResultTreeBuilder carrying the per-file paths and encodings produces the output.
 */
using System.Text;
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class AutomaticSemanticMergeMultiFile
    {
        public static bool Merge(
            SemanticMergeSource mergeSource,
            List<string> resultPaths,
            List<Encoding> resultEncodings,
            Language language,
            ComparisonMethodTypes comparisonMethod,
            TextComparer.Settings textSettings)
        {
            IFormatter formatter = FormatterFactory.GetFormatter(language);

            SemanticMergeResult mergeResult =
                AutomaticSemanticMerge.CalculateMerge(
                    mergeSource,
                    true,
                    textSettings,
                    formatter);

            // Leaving here skips building and saving, so a false result means this call wrote no
            // file.
            if (mergeResult.GetUnsolvedConflicts().Count > 0)
                return false;

            MultiFileResultTreeBuilder resultTreeBuilder =
                new MultiFileResultTreeBuilder(
                    mergeSource,
                    resultPaths,
                    resultEncodings,
                    textSettings,
                    formatter);

            AutomaticSemanticMerge.GenerateResultFile(
                resultTreeBuilder,
                mergeResult,
                language);

            return true;
        }
    }
}

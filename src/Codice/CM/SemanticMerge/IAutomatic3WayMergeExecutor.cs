/*
 * Merges three files by path: the base, source and destination paths go in, a result path is given
 * for the output, the chosen ComparisonMethodTypes applies, and the call returns a bool.
 */
using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    public interface IAutomatic3WayMergeExecutor
    {
        bool Execute3WayMerge(
            string basePath,
            string srcPath, string dstPath,
            string resultPath,
            ComparisonMethodTypes comparisonMethod);
    }
}

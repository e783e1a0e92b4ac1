/*
 * Bundles the three trees of a merge (source, base, destination) with the diff results of source
 * and destination against base. From them it builds two SemanticDiffInfo values, each pairing the
 * base tree with one side. All properties are set once in the constructor.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile {
    public class SemanticDiffInfoPair {
        public SemanticDiffInfoPair(
            TreeNode srcTree,
            TreeNode baseTree,
            TreeNode dstTree,
            DiffResult srcDiffResult,
            DiffResult dstDiffResult,
            Language language) {
            SrcTree = srcTree;
            BaseTree = baseTree;
            DstTree = dstTree;
            SrcDiffResult = srcDiffResult;
            DstDiffResult = dstDiffResult;

            Language = language;

            // Base is passed first for both sides, so each SemanticDiffInfo describes one side's
            // changes relative to the common base. Both use the same language.
            SrcSemanticDiff = new SemanticDiffInfo(
                baseTree,
                srcTree,
                srcDiffResult,
                language);

            DstSemanticDiff = new SemanticDiffInfo(
                baseTree,
                dstTree,
                dstDiffResult,
                language);
        }

        public TreeNode SrcTree { get; private set; }
        public TreeNode BaseTree { get; private set; }
        public TreeNode DstTree { get; private set; }
        public DiffResult SrcDiffResult { get; private set; }
        public DiffResult DstDiffResult { get; private set; }
        public Language Language { get; private set; }
        public SemanticDiffInfo SrcSemanticDiff { get; private set; }
        public SemanticDiffInfo DstSemanticDiff { get; private set; }
    }
}

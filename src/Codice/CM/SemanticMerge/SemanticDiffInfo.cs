/*
 * Bundles the source and destination trees of a diff with its DiffResult and language, as
 * read-only properties set once by the constructor.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class SemanticDiffInfo
    {
        public TreeNode SrcTree { get; private set; }
        public TreeNode DstTree { get; private set; }
        public DiffResult DiffResult { get; private set; }
        public Language Language { get; private set; }

        public SemanticDiffInfo(
            TreeNode srcTree, TreeNode dstTree,
            DiffResult diffResult, Language language)
        {
            SrcTree = srcTree;
            DstTree = dstTree;
            DiffResult = diffResult;
            Language = language;
        }
    }
}

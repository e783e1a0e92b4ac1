/*
 * Holds one file's part of a two-way multi-file diff: item id, descriptor, two paths and two
 * parsed trees. MultiFileDifferencesCalculator pairs SourcePath with SrcTree and Path with
 * DstTree.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public class MoveContributor
    {
        public long ItemId { get; private set; }
        public string ItemDescriptor { get; private set; }
        public string Path { get; private set; }
        public string SourcePath { get; private set; }

        public TreeNode SrcTree { get; private set; }
        public TreeNode DstTree { get; private set; }

        public MoveContributor(
            long itemId,
            string itemDescriptor,
            string path,
            string sourcePath,
            TreeNode srcTree,
            TreeNode dstTree)
        {
            ItemId = itemId;
            ItemDescriptor = itemDescriptor;
            Path = path;
            SourcePath = sourcePath;

            SrcTree = srcTree;
            DstTree = dstTree;
        }
    }
}

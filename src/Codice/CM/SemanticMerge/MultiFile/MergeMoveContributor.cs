/*
 * Holds one file's part of a three-way multi-file diff, with private setters: the item id and
 * descriptor, the source, base and destination paths and parsed trees, and the encoding for the
 * merged result. MultiFileDifferencesCalculator pairs each path with the tree of the same side
 * when it joins contributors.
 */
using System.Text;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public class MergeMoveContributor
    {
        public long ItemId { get; private set; }
        public string ItemDescriptor { get; private set; }
        public string SrcPath { get; private set; }
        public string BasePath { get; private set; }
        public string DstPath { get; private set; }

        /// <summary>
        /// These tree objects are renamed, tagged and attached to the combined trees when a
        /// multi-file diff is built.
        /// </summary>
        public TreeNode SrcTree { get; private set; }
        public TreeNode BaseTree { get; private set; }
        public TreeNode DstTree { get; private set; }

        public Encoding ResultEncoding { get; private set; }

        public MergeMoveContributor(
            long itemId,
            string itemDescriptor,
            string srcPath,
            string basePath,
            string dstPath,
            TreeNode srcTree,
            TreeNode baseTree,
            TreeNode dstTree,
            Encoding resultEncoding)
        {
            ItemId = itemId;
            ItemDescriptor = itemDescriptor;
            SrcPath = srcPath;
            BasePath = basePath;
            DstPath = dstPath;

            SrcTree = srcTree;
            BaseTree = baseTree;
            DstTree = dstTree;

            ResultEncoding = resultEncoding;
        }
    }
}

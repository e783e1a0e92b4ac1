/*
 * Extends the single-file result builder to a result tree whose root holds one child per output
 * file. Child n is paired by index with resultPaths[n] and resultEncodings[n]. After merging, each
 * child is re-parsed on its own, tagged with its path and encoding, and saved with the line ending
 * found in child n of the destination tree. Both lists and both trees must therefore hold the
 * files in the same order, with at least as many entries as there are children.
 */
using System.Text;
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class MultiFileResultTreeBuilder : ResultTreeBuilder
    {
        /// <summary>
        /// The base class receives only the first path and encoding; the full lists are kept for
        /// the per-file work.
        /// </summary>
        public MultiFileResultTreeBuilder(
            SemanticMergeSource mergeSource,
            List<string> resultPaths,
            List<Encoding> resultEncodings,
            TextComparer.Settings textSettings,
            IFormatter formatter)
            : base(
                mergeSource,
                resultPaths[0],
                resultEncodings[0],
                textSettings,
                formatter)
        {
            mResultPaths = resultPaths;
            mResultEncodings = resultEncodings;
        }

        protected override TreeNode FixTreeLocationSpan(TreeNode treeNode)
        {
            // A fresh root replaces the merged one, so the re-parsed file trees become the only
            // children of the returned tree.
            TreeNode rootNode =
                new TreeNode(new MultiFileDeclaration());

            for (int n = 0; n < treeNode.Children.Count; n++)
            {
                TreeNode childNode = treeNode.Children[n];

                string path = mResultPaths[n];
                Encoding encoding = mResultEncodings[n];

                // Re-parsing the child's full text gives declarations whose location spans match
                // the merged text; MatchDeclarationIds then relates them to the merged nodes.
                TreeNode fixedTree = mMergeSource.GetResultTree(
                    childNode.GetFullText(), encoding);

                MatchDeclarationIds(childNode, fixedTree);

                // The path is set on every declaration of the subtree, not only on the file node.
                SetFileName(fixedTree, path);
                SetSemanticMergeFileInfo(
                    fixedTree.Declaration as FileDeclaration,
                    path,
                    encoding);

                rootNode.AddChild(fixedTree);
            }

            return rootNode;
        }

        public override void SaveResult()
        {
            for (int n = 0; n < mMergeSource.ResultTree.Children.Count; n++)
            {
                TreeNode node = mMergeSource.ResultTree.Children[n];

                FileDeclaration fd = node.Declaration as FileDeclaration;

                // Line endings come from the destination's matching file, not from the merged
                // text, so the written file keeps that contributor's style.
                string endOfLine = EndOfLineFinder.GetEndOfLineFromContent(
                    mMergeSource.DstTree.Children[n].GetFullText());

                FileWriter.WriteFile(
                    node.GetFullText(),
                    fd.FileInfo.FileName,
                    fd.FileInfo.Encoding,
                    endOfLine);
            }
        }

        void SetFileName(
            TreeNode tree, string fileName)
        {
            tree.Declaration.FileName = fileName;

            if (!tree.HasChildren)
                return;

            foreach (TreeNode childTree in tree.Children)
            {
                SetFileName(childTree, fileName);
            }
        }

        void SetSemanticMergeFileInfo(
            FileDeclaration fileDeclaration, string fileName, Encoding encoding)
        {
            fileDeclaration.FileInfo = new SemanticMergeFileInfo();
            fileDeclaration.FileInfo.FileName = fileName;
            fileDeclaration.FileInfo.SymbolicName = fileName;
            fileDeclaration.FileInfo.Encoding = encoding;
        }

        readonly List<string> mResultPaths;
        readonly List<Encoding> mResultEncodings;
    }
}

/*
 * Computes semantic differences across several files at once, so that declarations moved from one
 * file to another can be found. Each contributor's file trees are renamed by list position, tagged
 * with the item descriptor and path, and attached under a fresh multi-file root per side. The
 * roots are then compared with DiffTree. The three-way overload diffs base against source and base
 * against destination with one shared formatter. The two-way overload diffs source against
 * destination. The contributor trees are changed and attached in place.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Tree;

using Codice.Utils;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public static class MultiFileDifferencesCalculator
    {
        public static SemanticDiffInfoPair CalculateMultiFileDifferences(
            List<MergeMoveContributor> moveContributors,
            Language language,
            TextComparer.Settings textSettings)
        {
            TreeNode multiFileSrcTree;
            TreeNode multiFileBaseTree;
            TreeNode multiFileDstTree;

            BuildMultiFileTreeNodes(
                moveContributors,
                out multiFileSrcTree, out multiFileBaseTree, out multiFileDstTree);

            // GetFormatter can return null, and that null is passed straight on to both DiffTree
            // instances.
            IFormatter formatter = FormatterFactory.GetFormatter(language);

            // Base is the first argument in both diffs, so each of the two difference lists is
            // relative to the same common base tree.
            DiffTree diffTree = new DiffTree(
                multiFileBaseTree, multiFileSrcTree, textSettings, formatter);

            diffTree.Diff();

            DiffTree diffTree2 = new DiffTree(
                multiFileBaseTree, multiFileDstTree, textSettings, formatter);

            diffTree2.Diff();

            return new SemanticDiffInfoPair(
                multiFileSrcTree, multiFileBaseTree, multiFileDstTree,
                diffTree.Differences, diffTree2.Differences, language);
        }

        public static SemanticDiffInfo CalculateMultiFileDifferences(
            List<MoveContributor> moveContributors,
            Language language,
            TextComparer.Settings textSettings)
        {
            TreeNode multiFileSrcTree;
            TreeNode multiFileDstTree;

            BuildMultiFileTreeNodes(
                moveContributors,
                out multiFileSrcTree, out multiFileDstTree);

            // In the two-way case the source tree takes the place that base has in the three-way
            // case.
            DiffTree diffTree = new DiffTree(multiFileSrcTree, multiFileDstTree,
                textSettings, FormatterFactory.GetFormatter(language));

            diffTree.Diff();

            return new SemanticDiffInfo(
                multiFileSrcTree, multiFileDstTree, diffTree.Differences, language);
        }

        public static void BuildMultiFileTreeNodes(
            List<MergeMoveContributor> moveContributors,
            out TreeNode multiFileSrcTree,
            out TreeNode multiFileBaseTree,
            out TreeNode multiFileDstTree)
        {
            multiFileSrcTree = new TreeNode(new MultiFileDeclaration());
            multiFileBaseTree = new TreeNode(new MultiFileDeclaration());
            multiFileDstTree = new TreeNode(new MultiFileDeclaration());

            // A contributor's position in the list becomes its file id, and that id is used in the
            // source, base and destination trees alike. Example: the third contributor becomes
            // file2 in all three trees.
            int fileId = 0;

            foreach (MergeMoveContributor contributor in moveContributors)
            {
                AddContributorFileTree(
                    multiFileSrcTree,
                    contributor.SrcTree,
                    fileId,
                    contributor.ItemDescriptor,
                    contributor.SrcPath);

                AddContributorFileTree(
                    multiFileBaseTree,
                    contributor.BaseTree,
                    fileId,
                    contributor.ItemDescriptor,
                    contributor.BasePath);

                AddContributorFileTree(
                    multiFileDstTree,
                    contributor.DstTree,
                    fileId,
                    contributor.ItemDescriptor,
                    contributor.DstPath);

                fileId++;
            }
        }

        static void BuildMultiFileTreeNodes(
            List<MoveContributor> moveContributors,
            out TreeNode multiFileSrcTree,
            out TreeNode multiFileDstTree)
        {
            multiFileSrcTree = new TreeNode(new MultiFileDeclaration());
            multiFileDstTree = new TreeNode(new MultiFileDeclaration());

            // Same numbering as the three-way version: contributor n becomes file n in both trees.
            int fileId = 0;

            foreach (MoveContributor contributor in moveContributors)
            {
                AddContributorFileTree(
                    multiFileSrcTree,
                    contributor.SrcTree,
                    fileId,
                    contributor.ItemDescriptor,
                    contributor.SourcePath);

                AddContributorFileTree(
                    multiFileDstTree,
                    contributor.DstTree,
                    fileId,
                    contributor.ItemDescriptor,
                    contributor.Path);

                fileId++;
            }
        }

        static void AddContributorFileTree(
            TreeNode multiFileTree,
            TreeNode tree,
            int fileId,
            string itemDescriptor,
            string path)
        {
            SemanticMergeFileInfo info = new SemanticMergeFileInfo();
            // SymbolicName keeps only the file-name part of the path, while FileName keeps the
            // full path.
            info.SymbolicName = Path.GetFileName(path);
            info.FileName = path;

            // The root of each contributor tree must be a FileDeclaration; any other declaration
            // type makes this cast throw InvalidCastException.
            FileDeclaration fileDeclaration = (FileDeclaration)tree.Declaration;
            // The identifier is replaced with a position-based name, so one contributor's file
            // node has the same identifier in every combined tree whatever its path is.
            fileDeclaration.Identifier = "file" + fileId;
            fileDeclaration.FileInfo = info;

            // marking diff info with item descriptor to be able to identify the multifile
            DeclarationItemMarker.SetItemDescriptor(
                tree,
                itemDescriptor,
                path);

            multiFileTree.AddChild(tree);
        }
    }
}

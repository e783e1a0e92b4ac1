/*
 * Tags declarations with an item descriptor and a file name, so that after trees from several
 * files are joined, each declaration can be traced back to its item. The descriptor is stored in
 * the declaration's FileIdentifier.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    internal static class DeclarationItemMarker
    {
        internal static string GetItemDescriptor(Declaration declaration)
        {
            return declaration.FileIdentifier;
        }

        internal static void SetItemDescriptor(
            Declaration declaration, string itemDescriptor, string fileName)
        {
            declaration.FileName = fileName;
            declaration.FileIdentifier = itemDescriptor;
        }

        internal static void SetItemDescriptor(
            TreeNode tree, string itemDescriptor, string fileName)
        {
            SetItemDescriptor(tree.Declaration, itemDescriptor, fileName);

            if (!tree.HasChildren)
            {
                return;
            }

            // Recurses into every descendant, so the whole subtree carries the same descriptor and
            // file name.
            foreach (TreeNode child in tree.Children)
            {
                SetItemDescriptor(child, itemDescriptor, fileName);
            }
        }
    }
}

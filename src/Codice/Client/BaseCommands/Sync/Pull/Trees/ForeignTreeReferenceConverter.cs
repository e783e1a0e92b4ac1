/*
 * Builds a foreign node tree from a tree by depth-first recursion: each node is converted on its
 * own, then its converted children are attached in order. Xlink nodes become foreign xlink nodes
 * through the xlink translator, or are left out with their subtree when no translator is given.
 * Other nodes get their revision id translated to a foreign revision, a mode from
 * ForeignTreeBuilder, and a flag that is true for non-directories. If the root itself converts to
 * null, the result is null.
 */
using Codice.Foreign;

using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class ForeignTreeReferenceConverter
    {
        internal static TreeForeignNode Convert(
            TreeNode tree,
            IRevisionTranslator revTranslator,
            IGitXlinkTranslator xlinkTranslator)
        {
            TreeForeignNode treeForeignNode = ConvertNode(
                tree, revTranslator, xlinkTranslator);

            if (treeForeignNode == null || !tree.HasChildren)
                return treeForeignNode;

            foreach (TreeNode child in tree.Children)
            {
                TreeForeignNode convertedChild = Convert(
                    child, revTranslator, xlinkTranslator);

                // A child that converts to null is left out along with its subtree, while its
                // siblings are still attached.
                if (convertedChild == null)
                    continue;

                treeForeignNode.AddChild(convertedChild);
            }

            return treeForeignNode;
        }

        static TreeForeignNode ConvertNode(
            TreeNode node,
            IRevisionTranslator revTranslator,
            IGitXlinkTranslator xlinkTranslator)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                if (xlinkTranslator == null)
                    return null;

                return xlinkTranslator.GetForeignXlinkNode(
                    XlinkTreeNode.GetXlink(node),
                    string.Empty, 0);
            }

            string foreignRev = revTranslator.GetForeignRevision(node.RevInfo.Id);

            return new TreeForeignNode(
                foreignRev,
                node.Name,
                ForeignTreeBuilder.GetForeignMode(node),
                !node.IsDirectory());
        }
    }
}

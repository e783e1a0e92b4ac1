/*
 * Compares semantic tree nodes, handing the declaration-level checks to DeclarationComparer.
 * EqualsNode recurses through the children in order, so two subtrees are equal only when their
 * declarations match at every level and position. Renames and the Modifies overloads look only at
 * each node's own declaration.
 */
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Compares logical SGUnits, which must match their declaration with the one of the other one and also
    /// its children has to match, because a semantic unit is identifed with its declaration plus its children
    /// </summary>
    internal static class TreeNodeComparer
    {
        /// <summary>
        /// The declaration check comes first, so children are visited only when the parent
        /// declarations match.
        /// </summary>
        internal static bool EqualsNode(TreeNode srcNode, TreeNode dstNode)
        {
            if (!DeclarationComparer.EqualsDeclaration(
                    srcNode.Declaration, dstNode.Declaration))
                return false;

            return EqualsChildren(srcNode, dstNode);
        }

        internal static bool Renames(TreeNode srcNode, TreeNode dstNode)
        {
            return DeclarationComparer.Renames(
                srcNode.Declaration, dstNode.Declaration);
        }

        /// <summary>
        /// Behaves the same as the five-argument overload called with CompareOptions.None.
        /// </summary>
        internal static bool Modifies(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            return Modifies(srcNode, dstNode, textSettings, formatter, CompareOptions.None);
        }

        internal static bool Modifies(
            TreeNode srcNode,
            TreeNode dstNode,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            CompareOptions compareOptions)
        {
            return DeclarationComparer.Modifies(
                srcNode.Declaration, dstNode.Declaration, compareOptions,
                textSettings, formatter);
        }

        static bool EqualsChildren(TreeNode srcNode, TreeNode dstNode)
        {
            // Null and non-null children differ, so a node with a null list does not equal one
            // with an empty list.
            if (srcNode.Children == null && dstNode.Children == null)
                return true;

            if (srcNode.Children == null || dstNode.Children == null)
                return false;

            // Children are matched by position, so the same children in a different order are
            // unequal.
            if (srcNode.Children.Count != dstNode.Children.Count)
                return false;

            for (int i = 0; i < srcNode.Children.Count; i++)
            {
                if (!EqualsNode(srcNode.Children[i], dstNode.Children[i]))
                    return false;
            }

            return true;
        }
    }
}

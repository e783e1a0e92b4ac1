/*
 * Moves using declarations that appear after the first run of consecutive usings up so they sit
 * directly after that run, keeping their relative order. Example: [U1, U2, C, U3, D, U4] becomes
 * [U1, U2, U3, U4, C, D]. Children with no declaration, or with any other kind of declaration, are
 * never moved.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public static class UsingDeclarationGrouping
    {
        public static void EnsureGroupedAbove(List<TreeNode> children)
        {
            int lastGroupedUsingDeclarationIndex =
                FindLastGroupedUsingDeclarationIndex(children);

            // Nothing to do when the list is null or empty, or holds no using declaration.
            if (lastGroupedUsingDeclarationIndex == -1)
                return;

            // When the first run of usings ends the list, there is nothing after it to move.
            if (lastGroupedUsingDeclarationIndex == children.Count - 1)
                return;

            List<TreeNode> nonGroupedUsings = FindNonGroupedUsings(
                children, lastGroupedUsingDeclarationIndex);

            // Each item is inserted at the same index right after the run, so reversing first
            // keeps the original order: U4 goes in first, then U3 lands before it.
            nonGroupedUsings.Reverse();

            foreach (TreeNode nonGroupedUsing in nonGroupedUsings)
            {
                children.Remove(nonGroupedUsing);
                children.Insert(
                    lastGroupedUsingDeclarationIndex + 1, nonGroupedUsing);
            }
        }

        static List<TreeNode> FindNonGroupedUsings(
            List<TreeNode> children, int lastGroupedUsingDeclarationIndex)
        {
            return children
                .Skip(lastGroupedUsingDeclarationIndex + 1)
                .Where(child => IsUsingDeclaration(child))
                .ToList();
        }

        static int FindLastGroupedUsingDeclarationIndex(List<TreeNode> children)
        {
            if (children == null)
                return -1;

            // Picks the first using that is last in the list or followed by a non-using, which
            // marks the end of the first run of usings, not the last using overall.
            TreeNode lastGroupedUsingDeclaration = children
                .Where((child, index) => IsLastGroupedUsingDeclaration(
                    children, child, index))
                .FirstOrDefault();

            if (lastGroupedUsingDeclaration == null)
                return -1;

            return children.IndexOf(lastGroupedUsingDeclaration);
        }

        static bool IsLastGroupedUsingDeclaration(
            List<TreeNode> children, TreeNode current, int currentIndex)
        {
            if (!IsUsingDeclaration(current))
                return false;

            if (currentIndex == children.Count - 1)
                return true;

            return !IsUsingDeclaration(children[currentIndex + 1]);
        }

        static bool IsUsingDeclaration(TreeNode node)
        {
            if (node == null)
                return false;

            if (node.Declaration == null)
                return false;

            return node.Declaration is UsingDeclaration;
        }
    }
}

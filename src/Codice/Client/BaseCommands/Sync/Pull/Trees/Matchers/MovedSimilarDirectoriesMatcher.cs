/*
 * Pairs added directories with similar deleted directories and turns each pair into a moved node.
 * Added nodes that have children are gathered breadth-first outside deleted subtrees and then
 * handled deepest-first. For each one, SimilarDirectoryCandidateFinder picks a deleted directory
 * within allowedChangesPerUnit, and each move is followed by cleanup and by path matching of its
 * contents.
 */
using System.Collections.Generic;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    static class MovedSimilarDirectoriesMatcher
    {
        internal static void MatchSimilarDirectories(
            TreeChangedNode chgTree,
            double allowedChangesPerUnit,
            PlasticNodeConverter nodeConverter)
        {
            Stack<TreeChangedNode> addedDirectories = GetAddedDirectoriesFromLeafToRoot(chgTree);

            while (addedDirectories.Count > 0)
            {
                TreeChangedNode addedDirectory = addedDirectories.Pop();

                TreeChangedNode deletedDirectory = SimilarDirectoryCandidateFinder.FindDeletedFor(
                    addedDirectory, allowedChangesPerUnit);

                // When no deleted directory is similar enough, the added directory stays an
                // addition.
                if (deletedDirectory == null)
                    continue;

                TreeMovedNode mvNode = nodeConverter.ConvertDeletedPlusAddedToMoved(
                    deletedDirectory, addedDirectory);

                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                    mvNode, nodeConverter);

                MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                    mvNode, nodeConverter);
            }
        }

        static Stack<TreeChangedNode> GetAddedDirectoriesFromLeafToRoot(
            TreeChangedNode chgTree)
        {
            Stack<TreeChangedNode> result = new Stack<TreeChangedNode>();

            Queue<TreeChangedNode> nodes = new Queue<TreeChangedNode>();
            nodes.Enqueue(chgTree);

            while (nodes.Count > 0)
            {
                TreeChangedNode node = nodes.Dequeue();

                if (node.Deleted)
                    continue;

                // Only added nodes with children are collected, so an empty added directory is
                // never a candidate here.
                if (node.Added && node.HasChildren)
                    result.Push(node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodes.Enqueue(child);
            }

            return result;
        }
    }
}

/*
 * Starts from a directory that is already a move and pairs each deleted child with an added
 * sibling of the same name and a compatible node type, converting each pair into a move. It then
 * descends into every resulting moved directory that has children. Directories are processed
 * breadth-first through a queue. Once all are matched, UnneededMovedChildrenCleaner runs on them
 * in reverse order from a stack, so deeper moved directories are cleaned before their ancestors.
 */
using System.Collections.Generic;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Sync.Pull.Data;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    public static class MovedDirsPathMatcher
    {
        public static void MatchMovedDirectoryContentByPath(TreeChangedNode mvDir, PlasticNodeConverter converter)
        {
            // A moved directory without children has nothing to pair, and neither the matching nor
            // the cleanup runs.
            if (!mvDir.HasChildren)
                return;

            Queue<TreeChangedNode> pendingMovedDirs = new Queue<TreeChangedNode>();
            pendingMovedDirs.Enqueue(mvDir);

            Stack<TreeChangedNode> cleanMovedParents = new Stack<TreeChangedNode>();

            while (pendingMovedDirs.Count > 0)
            {
                TreeChangedNode movedDir = pendingMovedDirs.Dequeue();

                MatchDirectoryAddedChildrenByName(movedDir, converter, pendingMovedDirs);

                cleanMovedParents.Push(movedDir);
            }

            while (cleanMovedParents.Count > 0)
            {
                TreeChangedNode movedDir = cleanMovedParents.Pop();

                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                    movedDir, converter);
            }
        }

        static void MatchDirectoryAddedChildrenByName(
            TreeChangedNode mvDir,
            PlasticNodeConverter converter,
            Queue<TreeChangedNode> pendingMovedDirs)
        {
            // All matches are computed before any conversion, so the Children enumeration in
            // CalculateMatches has finished by the time ConvertToMoved starts.
            IList<Match> matches = CalculateMatches(mvDir);

            if (matches.Count == 0)
                return;

            ConvertToMoved(matches, converter, pendingMovedDirs);
        }

        static void ConvertToMoved(
            IList<Match> matches,
            PlasticNodeConverter converter,
            Queue<TreeChangedNode> pendingMovedDirs)
        {
            foreach (Match match in matches)
            {
                TreeMovedNode mv = converter.ConvertDeletedPlusAddedToMoved(
                    match.Deleted, match.Added);

                // Only moved directories with children are queued, since only they can hold
                // further deleted and added pairs.
                if (mv.IsDirectory() && mv.HasChildren)
                    pendingMovedDirs.Enqueue(mv);
            }
        }

        static IList<Match> CalculateMatches(TreeChangedNode mvDir)
        {
            IList<Match> result = new List<Match>();

            Dictionary<string, TreeChangedNode> addedChildrenByName = GetAddedChildrenByName(mvDir);

            if (addedChildrenByName.Count == 0)
                return result;

            foreach (TreeChangedNode child in mvDir.Children)
            {
                // Only deleted children that are not xlinked are paired, and each is looked up by
                // its exact Name among the added siblings.
                if (!child.Deleted || child.Xlinked)
                    continue;

                if (!addedChildrenByName.TryGetValue(child.Name, out TreeChangedNode addedNode))
                    continue;

                // A same-named pair is still rejected when GitNodeTypeComparer reports
                // incompatible node types.
                if (!GitNodeTypeComparer.AreCompatibleNodeTypes(addedNode, child))
                    continue;

                result.Add(new Match(addedNode, child));
            }

            return result;
        }

        static Dictionary<string, TreeChangedNode> GetAddedChildrenByName(TreeChangedNode mvDir)
        {
            Dictionary<string, TreeChangedNode> result = new Dictionary<string, TreeChangedNode>();

            foreach (TreeChangedNode child in mvDir.Children)
            {
                // Dictionary.Add throws ArgumentException if two added children share a name.
                if (child.Added)
                    result.Add(child.Name, child);
            }

            return result;
        }

        /// <summary>
        /// Holds the added and deleted sibling that ConvertDeletedPlusAddedToMoved will merge.
        /// </summary>
        class Match
        {
            internal Match(TreeChangedNode added, TreeChangedNode deleted)
            {
                Added = added;
                Deleted = deleted;
            }

            internal readonly TreeChangedNode Added;
            internal readonly TreeChangedNode Deleted;
        }
    }
}

/*
 * Turns moved children of a moved directory back into normal nodes when the move changes nothing,
 * that is, when source and destination have the same parent and the same name. Unneeded moves are
 * collected first and converted only after the enumeration of Children has ended.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class UnneededMovedChildrenCleaner
    {
        internal static void CleanUnneedMovedUnderDirectory(
            TreeChangedNode mvDir,
            PlasticNodeConverter nodeConverter)
        {
            IList<TreeMovedNode> unneedMovedDst = GetUnnededMovedDst(mvDir);

            CleanUnneedMoved(unneedMovedDst, nodeConverter);
        }

        static IList<TreeMovedNode> GetUnnededMovedDst(TreeChangedNode mvDir)
        {
            IList<TreeMovedNode> result = new List<TreeMovedNode>();

            if (!mvDir.HasChildren)
                return result;

            foreach (TreeChangedNode child in mvDir.Children)
            {
                if (!child.MovedDst)
                    continue;

                // A node flagged as a move destination is assumed to be a TreeMovedNode; any other
                // node makes this cast throw.
                TreeMovedNode movedChild = (TreeMovedNode)child;

                if (IsMoveNeeded(movedChild))
                    continue;

                result.Add(movedChild);
            }

            return result;
        }

        static void CleanUnneedMoved(
            IList<TreeMovedNode> unneedMovedDst,
            PlasticNodeConverter nodeConverter)
        {
            foreach (TreeMovedNode unneedMoved in unneedMovedDst)
            {
                nodeConverter.ConvertMovedToNormal(unneedMoved);
            }
        }

        static bool IsMoveNeeded(TreeMovedNode dst)
        {
            TreeMovedNode src = dst.GetSource();

            if (src.Parent != dst.Parent)
                return true;

            // The string comparison is ordinal and case-sensitive, so renaming "a.txt" to "A.txt"
            // under the same parent still counts as a needed move.
            return src.Name != dst.Name;
        }
    }
}

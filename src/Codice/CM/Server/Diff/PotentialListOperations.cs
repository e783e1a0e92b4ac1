/*
 * Fills and prunes PotentialList instances for DiffTree. Exploding adds every descendant of a node
 * to a list depth first, building paths from the parent path and taking the parent item id from
 * the parent's revision. Cleaning removes a node and all its descendants by item id. The add and
 * delete helpers skip a node whose item id is already present, and explode it only when asked.
 */
using System.Collections;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    static class PotentialListOperations
    {
        /// <summary>
        /// Callers pass a cloned list, because output grows while input is being enumerated; the
        /// input nodes themselves are not added again.
        /// </summary>
        internal static void ExplodeList(
            ArrayList input, PotentialList output)
        {
            foreach(TreeNodeWithPath node in input)
            {
                ExplodeChildren(output, node);
            }
        }

        internal static void ExplodeChildren(
            PotentialList list, TreeNodeWithPath node)
        {
            if (!node.Node.HasChildren)
                return;

            foreach(TreeNode child in node.Node.Children)
            {
                TreeNodeWithPath explodedChild = new TreeNodeWithPath(
                    MergePathOperations.CombineCmPath(node.Path, child.Name),
                    node.Node.RevInfo.ItemId,
                    child);

                list.Add(explodedChild);

                ExplodeChildren(list, explodedChild);
            }
        }

        /// <summary>
        /// Children are visited even when the node itself is not in the list.
        /// </summary>
        internal static void CleanExploded(PotentialList list, TreeNode node)
        {
            TreeNodeWithPath found = list.FindNode(node);

            if (found != null)
                list.Remove(found);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                CleanExploded(list, child);
        }

        internal static void AddPotentialAdd(
            PotentialList potentialAdd, TreeNodeWithPath added,
            bool bExplode)
        {
            if (potentialAdd.ContainsNode(added.Node))
                return;

            potentialAdd.Add(added);

            if (!bExplode)
                return;

            ExplodeChildren(potentialAdd, added);
        }

        internal static void AddPotentialDelete(
            PotentialList potentialDelete,
            string path, long parentItemId, TreeNode node,
            bool bExplode)
        {
            if (potentialDelete.ContainsNode(node))
                return;

            TreeNodeWithPath deleted = new TreeNodeWithPath(
                path, parentItemId, node);

            DoAddPotentialDelete(potentialDelete, deleted, bExplode);
        }

        /// <summary>
        /// Unlike AddPotentialDelete, this adds without checking whether the item id is already
        /// present.
        /// </summary>
        internal static void DoAddPotentialDelete(
            PotentialList potentialDelete,
            TreeNodeWithPath deleted,
            bool bExplode)
        {
            potentialDelete.Add(deleted);

            if (!bExplode)
                return;

            ExplodeChildren(potentialDelete, deleted);
        }
    }
}

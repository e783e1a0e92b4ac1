/*
 * Collects the file revisions in a tree by walking it breadth first from the root's children down.
 * Every file revision id goes into csetRevIds, and its RevInfo is added to revsById when that id
 * is not yet there. Nodes without RevInfo, such as xlinks, are treated as non-files, and they are
 * still descended into when they have children.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Replication.Hydrate
{
    internal static class HydrateFilesFinder
    {
        internal static void FindFileRevisionsOnTree(
            TreeNode tree,
            Dictionary<long, RevisionInfo> revsById,
            HashSet<long> csetRevIds)
        {
            if (!tree.HasChildren)
                return;

            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(tree);

            while (queue.Count > 0)
            {
                TreeNode current = queue.Dequeue();
                foreach (TreeNode child in current.Children)
                {
                    if (!IsFile(child))
                    {
                        if (child.HasChildren)
                            queue.Enqueue(child);
                        continue;
                    }

                    csetRevIds.Add(child.RevInfo.Id);

                    // An entry already in revsById, even one from an earlier tree, is kept as it
                    // is.
                    if (!revsById.ContainsKey(child.RevInfo.Id))
                        revsById[child.RevInfo.Id] = child.RevInfo;
                }
            }
        }

        static bool IsFile(TreeNode child)
        {
            return child.RevInfo != null && child.RevInfo.Type != EnumRevisionType.enDirectory;
        }
    }
}

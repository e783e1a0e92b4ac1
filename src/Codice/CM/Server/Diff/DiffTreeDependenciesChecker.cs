/*
 * Extends TreeDependenciesChecker so that after the base class applies an add, delete or move, the
 * difference's paths are rebuilt from the checker's item tree by following parent links up to the
 * root. The delete path and the move's source path are read before the base call, while the item
 * is still in its old place. The add path and the move's new path are read after the base call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    public class DiffTreeDependenciesChecker : TreeDependenciesChecker
    {
        public DiffTreeDependenciesChecker(TreeNode baseTree) : base(baseTree)
        {
        }

        protected override bool TryApplyAdd(Difference op, out string error)
        {
            if (!base.TryApplyAdd(op, out error))
                return false;

            op.SetPath(GetItemPath(op.ItemId, op.Path));

            return true;
        }

        protected override bool TryApplyDelete(Difference op, out string error)
        {
            string itemPath = GetItemPath(op.ItemId, op.Path);

            if (!base.TryApplyDelete(op, out error))
                return false;

            op.SetPath(itemPath);

            return true;
        }

        protected override bool TryApplyMove(DiffMoved op, out string error)
        {
            string sourceItemPath = GetItemPath(op.ItemId, op.Path);

            if (!base.TryApplyMove(op, out error))
                return false;

            op.SetSourcePath(sourceItemPath);
            op.SetPath(GetItemPath(op.ItemId, op.Path));

            return true;
        }

        /// <summary>
        /// Returns defaultPath when any item on the chain is missing from either map; the walk ends
        /// at a parent of null. Names are collected leaf to root and then reversed, e.g. names r,
        /// src and a.cs from the top down give "r/src/a.cs".
        /// </summary>
        string GetItemPath(object itemId, string defaultPath)
        {
            List<string> folders = new List<string>();

            while (itemId != null)
            {
                TreeNode node;
                if (!mNodeByItem.TryGetValue(itemId, out node))
                    return defaultPath;

                folders.Add(node.Name);

                object parentItemId;
                if (!mParentItemIdByItem.TryGetValue(itemId, out parentItemId))
                    return defaultPath;

                itemId = parentItemId;
            }

            folders.Reverse();

            return string.Join("/", folders.ToArray());
        }
    }
}

/*
 * Rejects checkins that would leave two entries with the same name in one directory. The check is
 * needed only when a direct child of the changed directory was added, copied or moved into it. In
 * that case the names of the unchanged children and of the result node's children are gathered in
 * one table.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Checkin
{
    internal static class CheckinNameInUseChecker
    {
        internal static bool IsNameInUseCheckNeeded(TreeChangedNode chgNode)
        {
            if (!chgNode.HasChildren)
            {
                return false;
            }

            foreach (TreeChangedNode child in chgNode.Children)
            {
                if (child.Added || child.Copied || child.MovedDst)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void CheckNameInUse(
            TreeNode resultNode, List<ChildItem> notChangedChildren)
        {
            // Both unchanged children and result children go into the same table, so a clash
            // between the two groups is caught as well. The default string comparer is ordinal, so
            // "Foo" and "foo" do not clash.
            Dictionary<string, object> namesInUse = new Dictionary<string, object>();

            foreach (ChildItem notChangedChild in notChangedChildren)
            {
                CheckNameInUse(resultNode.Name, notChangedChild.Name, namesInUse);
            }

            if (!resultNode.HasChildren)
            {
                return;
            }

            foreach (TreeNode child in resultNode.Children)
            {
                CheckNameInUse(resultNode.Name, child.Name, namesInUse);
            }
        }

        static void CheckNameInUse(
            string parentName, string childName, Dictionary<string, object> namesInUse)
        {
            if (namesInUse.ContainsKey(childName))
            {
                // The first repeated name throws, naming both the child and the parent directory.
                // Example: an unchanged child "a" and a result child "a" under "src" throw here.
                throw new CmException("TREE_CANT_ADD_DUPLICATED_NAME", childName, parentName);
            }

            namesInUse.Add(childName, null);
        }
    }
}

/*
 * Writes a tree to the trace output, one line per node, indented by depth. Each line shows the
 * node's absolute path with its revision id, item id and changeset. A node without revision info
 * shows its Xlink GUID, changeset GUID and repository name instead, each left blank when unknown.
 */
using System.Diagnostics;

namespace Codice.CM.Common.Tree
{
    public class TreePrinter
    {
        public static void PrintTree(string name, TreeNode tree)
        {
            Trace.WriteLine(name);
            // The root starts two spaces in, and each level adds four.
            Print(tree, 2, "/");
        }

        static void Print(TreeNode tree, int level, string path)
        {
            // Joining can produce a doubled slash: path "/" and name "src" give "//src", which the
            // replace turns into "/src"; an empty root name gives "//", which becomes "/".
            string absPath = (path + "/" + tree.Name).
                Replace("//", "/");

            if (tree.RevInfo == null)
            {
                Xlink xlink = GetXlink(tree);
                Trace.WriteLine(string.Format(
                    "{0}{1} xlink: {2} cset:{3} repname: {4}",
                    "".PadLeft(level),
                    absPath,
                    xlink == null ? "" : xlink.GUID.ToString(),
                    xlink == null ? "" : xlink.ChangesetGuid.ToString(),
                    xlink == null || xlink.RepSpec == null ? "" : xlink.RepSpec.Name));
            }
            else
            {
                Trace.WriteLine(string.Format(
                    "{0}{1} revId: {2} itemId:{3} cset: {4}",
                    "".PadLeft(level),
                    absPath,
                    tree.RevInfo.Id,
                    tree.RevInfo.ItemId,
                    tree.RevInfo.Changeset));
            }

            if (tree.Children == null)
                return;

            foreach (TreeNode aChild in tree.Children)
            {
                Print(aChild, level + 4, absPath);
            }
        }

        static Xlink GetXlink(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return XlinkTreeNode.GetXlink(node);
            ChangedNode changedNode = node as ChangedNode;
            if (changedNode == null)
                return null;
            return changedNode.Xlink;
        }
    }
}

/*
 * Decides whether a Git node and a Plastic node, or two changed nodes, are of kinds that can be
 * matched. AreSameTypeOfNode is strict: links match only xlink nodes, directories only
 * directories, symlinks only symlinks, and Git files only text or binary Plastic files. Outside
 * the link case, a Plastic node without revision info never matches. The AreCompatibleNodeTypes
 * overloads settle xlinks first and then compare revision types, treating text and binary as
 * interchangeable.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public static class GitNodeTypeComparer
    {
        public static bool AreSameTypeOfNode(
            Codice.Foreign.TreeForeignNode gitNode, TreeNode plasticNode)
        {
            if (gitNode.IsLink)
                return XlinkTreeNode.IsXlinkNode(plasticNode);

            if (plasticNode.RevInfo == null)
                return false;

            if (gitNode.IsDirectory)
                return plasticNode.IsDirectory();

            if (gitNode.IsSymlink)
                return plasticNode.RevInfo.Type == Codice.CM.Common.EnumRevisionType.enSymLink;

            if (!gitNode.IsFile)
                return false;

            return plasticNode.RevInfo.Type == Codice.CM.Common.EnumRevisionType.enTextFile ||
                plasticNode.RevInfo.Type == Codice.CM.Common.EnumRevisionType.enBinaryFile;
        }

        public static bool AreCompatibleNodeTypes(
            TreeNode node, TreeChangedNode chg)
        {
            if (chg.Xlinked)
                return XlinkTreeNode.IsXlinkNode(node);

            if (node.RevInfo == null)
                return false;

            return AreCompatibleRevisionTypes(node.RevInfo, chg.RevInfo);
        }

        /// <summary>
        /// The xlinked flag must agree on both sides: an xlinked chg2 requires an xlinked chg1, and
        /// an xlinked chg1 alone fails.
        /// </summary>
        internal static bool AreCompatibleNodeTypes(
            TreeChangedNode chg1, TreeChangedNode chg2)
        {
            if (chg2.Xlinked)
                return chg1.Xlinked;

            if (chg1.Xlinked)
                return false;

            return AreCompatibleRevisionTypes(chg1.RevInfo, chg2.RevInfo);
        }

        /// <summary>
        /// Equal types always match; otherwise both must be text or binary. For example, enTextFile
        /// against enBinaryFile is compatible, but enSymLink against enTextFile is not.
        /// </summary>
        static bool AreCompatibleRevisionTypes(
            RevisionInfo rev1, RevisionInfo rev2)
        {
            if (rev1.Type == rev2.Type)
                return true;

            if (rev2.Type != Codice.CM.Common.EnumRevisionType.enTextFile &&
                rev2.Type != Codice.CM.Common.EnumRevisionType.enBinaryFile)
                return false;

            return rev1.Type == Codice.CM.Common.EnumRevisionType.enTextFile ||
                rev1.Type == Codice.CM.Common.EnumRevisionType.enBinaryFile;
        }
    }
}

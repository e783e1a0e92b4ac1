/*
 * Helpers on changed nodes. They revert a node to Normal status, swap a moved node for a normal
 * node inside its parent, and check whether any direct child is added, deleted, moved or copied.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Tree
{
    public static class TreeChangedNodeOperations
    {
        public static TreeChangedNode ConvertToNormal(
            TreeChangedNode node,
            TreeChangedNode parentNode)
        {
            if (!node.Moved)
            {
                node.Status = TreeNodeStatus.Normal;
                return node;
            }

            // A moved node is replaced rather than relabelled: it is removed, rebuilt by the
            // converter and added back, so callers must use the returned node.
            parentNode.RemoveChild(node);

            node = TreeMovedNodeConverter.ConvertMovedToNormalChangedNode(
                (TreeMovedNode)node);

            parentNode.AddChild(node);
            return node;
        }

        public static bool NeedCheckout(TreeChangedNode node)
        {
            if (!node.HasChildren)
                return false;

            foreach(TreeChangedNode child in node.Children)
            {
                if (child.Added || child.Deleted ||
                    child.Moved || child.Copied )
                    return true;
            }

            return false;
        }
    }
}

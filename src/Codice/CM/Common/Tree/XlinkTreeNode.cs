/*
 * Tree node that represents an Xlink. It takes the wrapped node's revision info and protection but
 * the link's name, shares the wrapped node's child list and reports the link GUID as its item id.
 * It never reports itself as a directory. Renaming updates both the node and the link.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class XlinkTreeNode : TreeNode
    {
        public XlinkTreeNode(TreeNode node, Xlink xlink) :
            base(xlink.Name, node.RevInfo, node.ItemFSProtection)
        {
            // Shares the list rather than copying it, so child changes on either node show on the
            // other.
            TreeNode.ProtectedSetChildren(this, node, false);

            mXlink = xlink;
        }

        public Xlink Xlink
        {
            get { return mXlink; }
        }

        public override object ItemId
        {
            get
            {
                return mXlink.GUID;
            }
        }
        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
                mXlink.Name = value;
            }
        }

        public override bool IsDirectory()
        {
            //nested xlinks are always files
            return false;
        }

        public void UpdateXlink(Xlink xlink)
        {
            mXlink = xlink;
            // Assigning through Name also writes the name back into the new link, which already
            // holds it.
            this.Name = xlink.Name;
        }

        public static bool IsXlinkNode(TreeNode node)
        {
            return node as XlinkTreeNode != null;
        }

        public static Xlink GetXlink(TreeNode node)
        {
            XlinkTreeNode xlinkNode = node as XlinkTreeNode;
            if (xlinkNode == null)
                return null;
            return xlinkNode.Xlink;
        }

        Xlink mXlink;
    }
}

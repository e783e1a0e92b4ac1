/*
 * Builds the change tree for an import on top of a server tree. TreeChangedNode objects mirror
 * only the paths that were touched, while mTreeRoot holds the full server tree set with
 * SetServerTree. Path steps are materialised through the base class ProcessTreeForNode, and the
 * overrides here supply server-child lookup and Normal-status copies of server nodes.
 * SetServerTree has to run before anything builds the change root, since that root takes its name
 * and revision from mTreeRoot.
 */
using Codice.CM.Common;
using Codice.CM.WorkspaceServer.Tree;

using Codice.Client.Common;
using Codice.Client.Commands.Tree;
using Codice.LogWrapper;

using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace Codice.Client.BaseCommands.Import
{
    public class ImportTreeOperations : TreeOperations
    {
        public override void CleanChanges()
        {
            // Discards all recorded changes by replacing the root with a fresh Normal node built
            // from the current server root; the server tree itself is kept.
            mRootChangesNode = null;
            mRootChangesNode = new TreeChangedNode(
                mTreeRoot.Name, mTreeRoot.RevInfo, CM.Common.Tree.TreeNodeStatus.Normal);
        }

        protected internal override TreeChangedNode GetCurrentChangesTree()
        {
            if (mRootChangesNode == null)
                mRootChangesNode = new TreeChangedNode(
                    mTreeRoot.Name, mTreeRoot.RevInfo, CM.Common.Tree.TreeNodeStatus.Normal);
            return mRootChangesNode;
        }

        public TreeChangedNode GetInternalChangesTree()
        {
            return GetCurrentChangesTree();
        }

        public TreeNode GetInternalTree()
        {
            return mTreeRoot;
        }

        public void SetServerTree(TreeNode serverTree)
        {
            mTreeRoot = serverTree;
        }

        internal TreeChangedNode FindInChanged(string cmpath)
        {
            if (cmpath == "/")
                return mRootChangesNode;

            TreeChangedNode node = mRootChangesNode;
            // A path such as "/a/b" splits into "", "a", "b", so the walk starts at index 1. It
            // returns null at the first missing step, so only items already present in the change
            // tree are found.
            string[] pathElements = cmpath.Split('/');

            for (int i = 1; i < pathElements.Length; i++)
            {
                node = node.GetChildByName(pathElements[i]) as TreeChangedNode;
                if (node == null)
                    return null;
            }
            return node;
        }

        public void SetNewIdSizeAndHash(string cmpath, long newId, long size, string hash)
        {
            TreeChangedNode node = FindInChanged(cmpath);
            // An item absent from the change tree is only logged; no node is created for it.
            if (node == null)
            {
                mLog.WarnFormat("Cannot set the size/hash for the item {0}.", cmpath);
                return;
            }

            if (node.CheckinData == null)
                node.CheckinData = new CM.Common.Tree.CheckinItemData();

            node.CheckinData.Hash = hash;
            node.CheckinData.NewId = newId;
            node.CheckinData.Size = size;
        }

        internal bool IsUnderMovedSrcOrDeleted(string cmpath)
        {
            if (cmpath == "/")
                return false;

            TreeChangedNode node = mRootChangesNode;
            string[] pathElements = cmpath.Split('/');

            // Returns true as soon as any node on the path, the item itself included, is marked
            // Deleted or MovedSrc; for "/a/b/c" with /a deleted it stops at index 1. Walking off
            // the change tree returns false.
            for (int i = 1; i < pathElements.Length; i++)
            {
                node = GetRawChild(node, pathElements[i]);
                if (node == null)
                    return false;

                if (node.Deleted || node.MovedSrc)
                    return true;
            }
            return false;
        }

        internal void Copy(string path, RevisionInfo revInfo)
        {
            Copy(path, revInfo, -1);
        }

        internal void Copy(string path, RevisionInfo revInfo, int fsProt)
        {
            string dstParentFolder = WorkspacePath.GetParentDirectory(path);
            // Materialises the destination parent in the change tree. The new node is added with
            // Copied status without checks, so an existing child with the same name is not
            // detected here.
            TreeChangedNode parentNode = ProcessTreeForNode(dstParentFolder);

            string newName = WorkspacePath.GetItemName(path);
            TreeChangedNode node = new TreeChangedNode(
                newName, revInfo, CM.Common.Tree.TreeNodeStatus.Copied);
            node.ItemFSProtection = fsProt;
            parentNode.AddChildWithoutChecks(node);
        }

        internal void AddXlink(string path, CM.Common.Tree.Xlink xlink)
        {
            string parentCmPath = WorkspacePath.GetParentDirectory(path);

            TreeChangedNode parentNode = ProcessTreeForNode(parentCmPath);

            string xlinkName = WorkspacePath.GetItemName(path);

            // Status Added
            TreeChangedNode xlinkNode = new TreeChangedNode(
              xlinkName, null, CM.Common.Tree.TreeNodeStatus.Added);

            // The xlink node is created with no revision info, gets the xlink and is marked
            // checked out; its parent is materialised as in Copy.
            xlinkNode.Xlink = xlink;
            xlinkNode.CheckedOut = true;

            parentNode.AddChildWithoutChecks(xlinkNode);
        }

        internal void EditXlink(string path, CM.Common.Tree.Xlink xlink)
        {
            // Unlike AddXlink, the node at the path itself is materialised and its xlink replaced
            // in place.
            TreeChangedNode xlinkNode = ProcessTreeForNode(path);
            xlinkNode.Xlink = xlink;
            xlinkNode.CheckedOut = true;
        }

        TreeChangedNode GetRawChild(TreeNode node, string childName)
        {
            if (!node.HasChildren)
                return null;

            foreach (TreeChangedNode child in node.Children)
            {
                if (child.Name == childName)
                    return child;
            }
            return null;
        }

        internal void PrintChangesTree()
        {
            Print("/", mRootChangesNode, 0);
        }

        void Print(string path, TreeChangedNode node, int indentLevel)
        {
            RevisionInfo revInfo = node.RevInfo;

            // Recurses depth-first, building each child's path with CombineCmPath; a node with
            // null Children ends the recursion.
            if (node.Children == null)
                return;

            foreach (TreeChangedNode child in node.Children)
            {
                Print(WorkspacePath.CombineCmPath(path, child.Name), child, indentLevel + 1);
            }
        }

        protected override TreeChangedNode ProcessTreeForNode(string cmpath)
        {
            return ProcessTreeForNode(
                GetCurrentChangesTree(),
                mTreeRoot,
                cmpath);
        }

        protected override object GetTreeChildByName(string name, object node)
        {
            TreeNode n = node as TreeNode;

            // Returns null for a non-TreeNode or a node without a children list, so a lookup below
            // a file ends as missing instead of throwing.
            if (n == null)
                return null;

            if (n.Children == null)
                return null;

            return n.GetChildByName(name);
        }

        protected override TreeChangedNode BuildTreeChangedNodeFromTreeNode(
            object treeNode)
        {
            TreeNode n = treeNode as TreeNode;

            CmAssert.AssertIsNotNull(n);

            // Server nodes come over as Normal with their revision info, and xlink nodes also
            // carry their xlink. A non-TreeNode argument fails the assert.
            TreeChangedNode newNode = new TreeChangedNode(
                n.Name, n.RevInfo, CM.Common.Tree.TreeNodeStatus.Normal);

            if (CM.Common.Tree.XlinkTreeNode.IsXlinkNode(n))
            {
                newNode.Xlink = CM.Common.Tree.XlinkTreeNode.GetXlink(n);
            }

            return newNode;
        }

        TreeChangedNode mRootChangesNode;
        TreeNode mTreeRoot;

        static readonly ILog mLog = LogManager.GetLogger("import");
    }
}

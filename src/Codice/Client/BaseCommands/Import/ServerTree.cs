/*
 * Keeps its own copy of a changeset tree that the import edits to follow moves, deletes, adds,
 * copies and xlink changes. The constructor clones only the root. Every edit then gets its target
 * through GetNodeToModify, which walks the path and swaps each node not yet in mClonedNodesCache
 * for a clone built by BuildClonedNode. As a result nodes are copied only along edited paths, once
 * per ItemId. A missing parent or node is logged as a warning and the edit is skipped.
 * CheckTreeContent compares this copy with another tree by names and child counts, printing the
 * differing level and throwing on the first mismatch.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Import
{
    public class ServerTree
    {
        public ServerTree(TreeNode root)
        {
            // Clones only the root node here; GetNodeToModify clones deeper nodes when an edit
            // reaches them.
            mTreeRoot = BuildClonedNode(root);
        }

        internal TreeNode Root
        {
            get
            {
                return mTreeRoot;
            }
        }

        public TreeNode Find(string cmpath)
        {
            // Read-only lookup that, unlike GetNodeToModify, clones nothing. "/a/b" splits into
            // "", "a", "b", so the walk starts at index 1 and returns null at the first missing
            // name.
            if (cmpath == "/")
                return mTreeRoot;

            TreeNode node = mTreeRoot;
            string[] pathElements = cmpath.Split('/');
            for (int i = 1; i < pathElements.Length; i++)
            {
                node = node.GetChildByName(pathElements[i]);
                if (node == null)
                    return null;
            }
            return node;
        }

        internal void Move(string src, string dst, string csetMark)
        {
            // Both parents are resolved with '/' as separator; the source parent is cloned along
            // its path before the node is looked up under it.
            string srcParentFolder = WorkspacePath.GetParentDirectory(src, '/');
            string dstParentFolder = WorkspacePath.GetParentDirectory(dst, '/');

            //get node to modify and clone the path of nodes in case they haven't been cloned before
            TreeNode srcParentNode = GetNodeToModify(srcParentFolder);
            if (srcParentNode == null)
            {
                mLog.WarnFormat("Error trying to move [{0}] to [{1}] in server tree: the parent of src path wasn't found. mark: {2}",
                    src, dst, csetMark);
                return;
            }

            string nodeName = WorkspacePath.GetName(
                srcParentFolder, src, '/');
            TreeNode node = srcParentNode.GetChildByName(nodeName);

            if (node == null)
            {
                mLog.WarnFormat("Error trying to move [{0}] to [{1}] in server tree: the node wasn't found. mark: {2}",
                    src, dst, csetMark);
                return;
            }

            // The node is detached before the destination parent is looked up, so a missing
            // destination parent leaves the item removed from the tree and only logs a warning.
            srcParentNode.RemoveChild(node);

            TreeNode dstParentNode = GetNodeToModify(dstParentFolder);
            if (dstParentNode == null)
            {
                mLog.WarnFormat("Error trying to move [{0}] to [{1}] in server tree: the parent of dst path wasn't found. mark: {2}",
                    src, dst, csetMark);
                return;
            }

            string dstName = WorkspacePath.GetName(
                dstParentFolder, dst, '/');
            // The moved node passes through BuildClonedNode, so what is attached is the clone from
            // mClonedNodesCache, the same object if that ItemId was cloned before. Only then is it
            // renamed to the last element of dst and attached.
            node = BuildClonedNode(node);
            node.Name = dstName;
            dstParentNode.AddChild(node);
        }

        internal void Delete(string path)
        {
            string parentFolder = WorkspacePath.GetParentDirectory(path, '/');

            //get node to modify and clone the path of nodes in case they haven't been cloned before
            TreeNode parentNode = GetNodeToModify(parentFolder);
            if (parentNode == null)
            {
                mLog.WarnFormat("Error trying to remove [{0}] from server tree: the parent path wasn't found",
                    path);
                return;
            }

            string nodeName = WorkspacePath.GetName(
                parentFolder, path, '/');
            TreeNode node = parentNode.GetChildByName(nodeName);

            if (node == null)
            {
                mLog.WarnFormat("Error trying to remove [{0}] from server tree: the node wasn't found",
                    path);
                return;
            }

            parentNode.RemoveChild(node);
        }

        internal void Add(string cmpath, AddInfo addInfo)
        {
            string parentFolder = WorkspacePath.GetParentDirectory(cmpath);

            //get node to modify and clone the path of nodes in case they haven't been cloned before
            TreeNode parentNode = GetNodeToModify(parentFolder);

            if (parentNode == null)
            {
                mLog.WarnFormat("Error trying to add [{0}] in server tree: the parent path wasn't found",
                    cmpath);
                return;
            }

            // GetName may not be the best one, since it assumes that the cmpath
            // will end with the folder or filename, but won't work if there's a trailing '/'.
            // We can either (1) catch the warning in GetName, or (2) add GetParentDirectory Windows-like
            // method that ignores the last '/'
            addInfo.Name = WorkspacePath.GetName(parentFolder, cmpath);

            // The last path element overwrites addInfo.Name. AddTreeNode then turns the whole
            // AddInfo hierarchy into new nodes under the parent, so an added folder arrives with
            // its children.
            parentNode.AddChild(AddTreeNode(addInfo));
        }

        internal void AddXlink(string cmpath, CM.Common.Tree.Xlink xlink)
        {
            string parentFolder = WorkspacePath.GetParentDirectory(cmpath);

            TreeNode parentNode = GetNodeToModify(parentFolder);

            if (parentNode == null)
            {
                mLog.WarnFormat("Error trying to add [{0}] in server tree: the parent path wasn't found",
                    cmpath);
                return;
            }

            // The xlink node wraps a plain node with no revision info, named from xlink.Name
            // rather than from the last element of cmpath.
            XlinkTreeNode xlinkNode = new XlinkTreeNode(
                new TreeNode(xlink.Name, null),
                xlink);

            parentNode.AddChild(xlinkNode);
        }

        internal void EditXlink(string cmpath, CM.Common.Tree.Xlink xlink)
        {
            // The node at cmpath itself is cloned along the path; anything that is not an
            // XlinkTreeNode is treated as missing.
            XlinkTreeNode xlinkNode = GetNodeToModify(cmpath) as XlinkTreeNode;

            if (xlinkNode == null)
            {
                mLog.WarnFormat("Error trying to edit xlink [{0}] in server tree: the xlink wasn't found",
                    cmpath);
                return;
            }

            xlinkNode.UpdateXlink(xlink);
        }

        internal void Copy(string cmpath, RevisionInfo revInfo, int fsprot)
        {
            string parentFolder = WorkspacePath.GetParentDirectory(cmpath);

            //get node to modify and clone the path of nodes in case they haven't been cloned before
            TreeNode parentNode = GetNodeToModify(parentFolder);

            if (parentNode == null)
            {
                mLog.WarnFormat("Error trying to add [{0}] in server tree: the parent path wasn't found",
                    cmpath);
                return;
            }

            // GetName may not be the best one, since it assumes that the cmpath
            // will end with the folder or filename, but won't work if there's a trailing '/'.
            // We can either (1) catch the warning in GetName, or (2) add GetParentDirectory Windows-like
            // method that ignores the last '/'
            string name = WorkspacePath.GetName(parentFolder, cmpath);

            // Looking up cmpath through GetNodeToModify clones an existing item there too, so the
            // update below is applied to the clone held in this tree and the item keeps its
            // children.
            TreeNode node = GetNodeToModify(cmpath);

            if (node == null)
            {
                // C&A file on top of a checked-in directory
                node = new TreeNode(name, revInfo, fsprot);
                parentNode.AddChild(node);
                return;
            }

            // C&A file on top of a checked-out directory
            node.RevInfo = revInfo;
            node.ItemFSProtection = fsprot;
        }

        internal void CheckTreeContent(TreeNode tree)
        {
            DoCheckContent("/", mTreeRoot, tree);
        }

        void DoCheckContent(string path, TreeNode localNode, TreeNode serverNode)
        {
            // A child-count mismatch throws at once through NotifyDifferences, before any child is
            // compared.
            if (localNode.ChildrenCount != serverNode.ChildrenCount)
            {
                NotifyDifferences(path, localNode, serverNode);
            }

            if (!serverNode.HasChildren)
                return;

            foreach (TreeNode child in serverNode.Children)
            {
                TreeNode localChild = localNode.GetChildByName(child.Name);
                // NotifyDifferences always throws, so the recursion below never runs with a null
                // localChild.
                if (localChild == null)
                {
                    Console.WriteLine("The node {0} is missing in the local tree",
                        CombineCmPath(path, child.Name));

                    NotifyDifferences(path, localNode, serverNode);
                }

                // Recursion follows the children of the other tree; names and counts are compared,
                // but revision info and protection are not.
                DoCheckContent(CombineCmPath(path, localChild.Name), localChild, child);
            }
        }

        void NotifyDifferences(string path, TreeNode localNode, TreeNode serverNode)
        {
            PrintChildren("Local tree", path, localNode);
            PrintChildren("Server tree", path, serverNode);
            throw new Exception("The cached and server trees are different");
        }

        void PrintChildren(string treeName, string path, TreeNode node)
        {
            Console.WriteLine(treeName + ":");

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                Console.WriteLine("\t" + CombineCmPath(path, child.Name));
            }
        }

        string CombineCmPath(string folder, string item)
        {
            return WorkspacePath.CombineCmPath(folder, item);
        }

        TreeNode AddTreeNode(AddInfo node)
        {
            TreeNode treeNode = new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);

            if (node.Children == null || node.Children.Count == 0)
                return treeNode;

            foreach (AddInfo child in node.Children)
            {
                treeNode.AddChild(AddTreeNode(child));
            }
            return treeNode;
        }

        public TreeNode GetNodeToModify(string path)
        {
            if (path == "/")
                return mTreeRoot;

            string[] pathElements = path.Split('/');
            TreeNode currentParentNode = mTreeRoot;
            for (int i = 1; i < pathElements.Length; i++)
            {
                // For "/a/b" the walk visits a, then b. Each one whose ItemId is not yet cached is
                // cloned and swapped into its parent by ItemId, and a null is returned at the
                // first missing name.
                TreeNode child = currentParentNode.GetChildByName(pathElements[i]);

                if (child == null)
                    return null;

                if (!mClonedNodesCache.ContainsKey(child.ItemId))
                {
                    child = BuildClonedNode(child);
                    TreeFastImportNode.ReplaceChildByItemId(currentParentNode, child, child.ItemId);
                }
                currentParentNode = child;
            }
            return currentParentNode;
        }

        internal TreeNode BuildClonedNode(TreeNode node)
        {
            TreeNode clonedNode;

            // The cache maps an original ItemId to its clone, so each node is instanced once; on a
            // hit the cached clone is reused.
            bool useCache = mClonedNodesCache.ContainsKey(node.ItemId);
            if (useCache)
            {
                clonedNode = mClonedNodesCache[node.ItemId];
            }
            else
            {
                clonedNode = InstanceNode(node);
                mClonedNodesCache.Add(node.ItemId, clonedNode);
            }

            if (!node.HasChildren)
                return clonedNode;

            // When the source has children they are passed to the clone through SetChildren with
            // bCloneList true. A source without children returns early and leaves the clone's
            // children as they were.
            TreeFastImportNode.SetChildren(clonedNode, node, true);
            return clonedNode;
        }

        TreeNode InstanceNode(TreeNode node)
        {
            // Xlink nodes are rebuilt as XlinkTreeNode around a plain node with no revision info,
            // keeping the xlink. Other nodes copy name, revision info and protection. Children are
            // not copied here.
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return new XlinkTreeNode(
                    new TreeNode(node.Name, null, node.ItemFSProtection),
                    XlinkTreeNode.GetXlink(node));
            }

            return new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);
        }

        TreeNode mTreeRoot;
        /// <summary>
        /// Keyed by the ItemId of the node that was cloned; GetNodeToModify uses it to tell which
        /// nodes still need cloning.
        /// </summary>
        Dictionary<object, TreeNode> mClonedNodesCache =
            new Dictionary<object, TreeNode>();

        static readonly ILog mLog = LogManager.GetLogger("import");
    }
}

/*
 * Records which items a change tree adds or checks in, keyed by item id, and then copies revision
 * info from a result tree onto those records. ProcessChanges must run first, because it creates
 * both dictionaries, and ProcessResultRevisions reads them. Both walks build paths from a "/" root
 * joined with child names, so the same item gets the same path in both passes.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// Path is fixed at construction. RevInfo can be set so that a later pass can replace the
    /// revision.
    /// </summary>
    internal class ItemChanged
    {
        public string Path { get { return mPath; } }
        public RevisionInfo RevInfo { get { return mRevInfo; } set { mRevInfo = value; } }

        public ItemChanged(string path, RevisionInfo revInfo)
        {
            mPath = path;
            mRevInfo = revInfo;
        }

        string mPath;
        RevisionInfo mRevInfo;
    }

    internal class OperationsInTree
    {
        internal OperationsInTree()
        {
        }

        /// <summary>
        /// Each call starts fresh dictionaries, replacing those from earlier calls. A null root
        /// leaves them empty rather than null.
        /// </summary>
        internal void ProcessChanges(TreeChangedNode root)
        {
            mItemsAdded = new Dictionary<object, ItemChanged>();
            mItemsCheckedIn = new Dictionary<object, ItemChanged>();
            if (root == null)
                return;
            ProcessChanges(root, "/");
        }

        internal void ProcessResultRevisions(TreeNode result)
        {
            ProcessResultRevisions(result, "/");
        }

        internal Dictionary<object, ItemChanged> GetItemsAdded()
        {
            return mItemsAdded;
        }

        internal Dictionary<object, ItemChanged> GetItemsCheckedIn()
        {
            return mItemsCheckedIn;
        }

        internal List<string> GetAddedPaths()
        {
            return FillPathArrayFromList(mItemsAdded);
        }

        List<string> FillPathArrayFromList(Dictionary<object, ItemChanged> list)
        {
            List<string> paths = new List<string>();
            foreach (ItemChanged item in list.Values)
            {
                paths.Add(item.Path);
            }

            return paths;
        }

        /// <summary>
        /// Only the revision is copied onto items already recorded. Items missing from the result
        /// tree keep their first revision, and nodes not recorded are ignored.
        /// </summary>
        void ProcessResultRevisions(TreeNode node, string path)
        {
            if (node == null)
                return;

            ItemChanged revInfo = new ItemChanged(path, node.RevInfo);
            if (mItemsAdded.ContainsKey(node.ItemId))
            {
                mItemsAdded[node.ItemId].RevInfo = revInfo.RevInfo;
            }

            if (mItemsCheckedIn.ContainsKey(node.ItemId))
            {
                mItemsCheckedIn[node.ItemId].RevInfo = revInfo.RevInfo;
            }

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                // Avoids a doubled slash below the root: "/" plus "src" gives "/src", and "/src"
                // plus "a.c" gives "/src/a.c".
                string childPath = path.EndsWith("/")
                    ? path + child.Name
                    : path + "/" + child.Name;

                ProcessResultRevisions(child, childPath);
            }
        }

        /// <summary>
        /// An added node goes into both dictionaries: with its plain path in mItemsAdded and with
        /// its status-decorated path in mItemsCheckedIn. An invalid node also skips its whole
        /// subtree. mItemsAdded.Add throws on a repeated item id, while the checked-in indexer
        /// overwrites.
        /// </summary>
        void ProcessChanges(TreeChangedNode node, string path)
        {
            if (!IsValidNode(node))
                return;

            ItemChanged addedRevInfo = new ItemChanged(path, node.RevInfo);

            if (node.Status == TreeNodeStatus.Added)
            {
                mItemsAdded.Add(node.ItemId, addedRevInfo);
            }

            string pathWithStatus = path;
            if (node != null)
            {
                pathWithStatus = PathWithStatusUtils.PathWithStatus(NodeStatusMachineReadable
                    .GetReadableStatus(node), path, node.IsDirectory(), node.Xlinked);
            }

            ItemChanged itemChanged = new ItemChanged(pathWithStatus, node.RevInfo);
            mItemsCheckedIn[node.ItemId] = itemChanged;

            if (!node.HasChildren)
                return;

            foreach (TreeChangedNode child in node.Children)
            {
                string childPath = path.EndsWith("/")
                    ? path + child.Name
                    : path + "/" + child.Name;

                ProcessChanges(child, childPath);
            }
        }

        /// <summary>
        /// A node without RevInfo is treated the same as a missing one.
        /// </summary>
        static bool IsValidNode(TreeChangedNode node)
        {
            if (node == null)
                return false;

            if (node.RevInfo == null)
                return false;

            return true;
        }

        Dictionary<object, ItemChanged> mItemsAdded;
        Dictionary<object, ItemChanged> mItemsCheckedIn;
    }
}

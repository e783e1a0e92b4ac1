/*
 * A node of a tree of changes that extends ChangedNode with a parent link, so a node can rebuild
 * its '/'-joined path or its client file path by walking upward. It also keeps extra state per
 * node: a transformed mount id, a previous revision for a replaced item or a checked-in xlink, and
 * a replaced file-system protection value, with NULL_ITEM_FS_PROTECTION meaning none is recorded.
 * AddChild runs the base CheckChildren test when the child asks for it, while
 * AddChildWithoutChecks does not; both set the child's parent link, and the removal methods clear
 * it. These extra fields are NonSerialized, so serialization does not carry them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Mount;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands.Tree
{
    [Serializable]
    [DebuggerDisplayAttribute("{Name}: {mStatus}")]
    public class TreeChangedNode : ChangedNode
    {
        public const int NULL_ITEM_FS_PROTECTION = -2;

        [NonSerialized]
        protected TreeChangedNode mParent;

        [NonSerialized]
        MountPointId mTransformedMountId;

        [NonSerialized]
        RevisionInfo mReplacedRevInfo;

        /// <summary>
        /// IsReplacedFsProtection tests against this starting value, and CleanReplacedFsProtection
        /// restores it.
        /// </summary>
        [NonSerialized]
        int mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;

        public TreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status) :
            base(name, revInfo, status)
        {
        }

        public TreeChangedNode(
            string name, RevisionInfo revInfo, TreeNodeStatus status,
            MountPointId transformedMountId)
            : base(name, revInfo, status)
        {
            mTransformedMountId = transformedMountId;
        }

        public TreeChangedNode(ClientXlink xlink)
            : base(xlink)
        {
        }

        public TreeChangedNode(
            ClientXlink xlink, MountPointId transformedMountId)
            : base(xlink)
        {
            mTransformedMountId = transformedMountId;
        }

        public ClientXlink ClientXLink
        {
            get { return Xlink as ClientXlink; }
        }

        public MountPointId TransformedMountId
        {
            get { return mTransformedMountId; }
        }

        public bool IsTransformed
        {
            get { return mTransformedMountId != null; }
        }

        public void SetAsReplaced(RevisionInfo prevRevInfo)
        {
            mReplacedRevInfo = prevRevInfo;
        }

        public void SetAsReplacedFsProtection(int prevItemFsProtection)
        {
            mReplacedItemFsProtection = prevItemFsProtection;
        }

        public void CleanReplacedFsProtection()
        {
            mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
        }

        public void SetAsTransformed(MountPointId transformedMountId)
        {
            mTransformedMountId = transformedMountId;
        }

        /// <summary>
        /// Reuses the replaced-revision slot with the node's own revision; Replaced and
        /// IsCheckedInXlink then tell the two cases apart by Xlinked.
        /// </summary>
        public void SetAsCheckedInXlink()
        {
            mReplacedRevInfo = RevInfo;
        }

        public TreeChangedNode Parent
        {
            get { return mParent; }
        }

        /// <summary>
        /// The child goes through CheckChildren only when its NeedsCheckAdd asks for it; the list
        /// is created on the first add, and the child's parent is set to this node.
        /// </summary>
        public void AddChild(TreeChangedNode node)
        {
            if (node.NeedsCheckAdd())
                CheckChildren(node);

            if (mChildren == null)
                mChildren = new List<TreeNode>();

            mChildren.Add(node);
            node.mParent = this;
        }

        public void AddChildWithoutChecks(TreeChangedNode node)
        {
            if (mChildren == null)
                mChildren = new List<TreeNode>();

            mChildren.Add(node);
            node.mParent = this;
        }

        /// <summary>
        /// List.Remove finds the child through Equals, while RemoveChildByReference below matches
        /// only the same instance; this method clears the child's parent link even if the child was
        /// not in the list.
        /// </summary>
        public void RemoveChild(TreeChangedNode child)
        {
            if (!HasChildren)
                return;

            mChildren.Remove(child);
            child.mParent = null;
        }

        public void RemoveChildByReference(TreeChangedNode child)
        {
            if (!HasChildren)
                return;

            for (int i = 0; i < mChildren.Count; i++)
            {
                if (mChildren[i] != child)
                    continue;

                mChildren.RemoveAt(i);
                child.mParent = null;
                return;
            }
        }

        /// <summary>
        /// Detaches every child by clearing its parent link and then drops the list, whereas
        /// CleanChildren empties the list in place and leaves the children's parent links set.
        /// </summary>
        public override void ClearChildren()
        {
            if(mChildren == null)
                return;

            foreach(TreeChangedNode child in mChildren)
                child.mParent = null;

            mChildren = null;
        }

        public RevisionInfo ReplacedRevInfo
        {
            get { return mReplacedRevInfo; }
        }

        public int ReplacedFsProtection
        {
            get { return mReplacedItemFsProtection; }
        }

        /// <summary>
        /// Shares mReplacedRevInfo with IsCheckedInXlink and is split from it by Xlinked, so at
        /// most one of the two is true.
        /// </summary>
        public bool Replaced
        {
            get { return mReplacedRevInfo != null && !Xlinked; }
        }

        public bool IsReplacedFsProtection
        {
            get { return mReplacedItemFsProtection != NULL_ITEM_FS_PROTECTION; }
        }

        public bool IsCheckedInXlink
        {
            get { return mReplacedRevInfo != null && Xlinked; }
        }

        public bool ReplaceCopied
        {
            get { return Status == TreeNodeStatus.Copied && Replaced; }
        }

        public bool SimpleCopied
        {
            get { return Status == TreeNodeStatus.Copied && !Replaced; }
        }

        /// <summary>
        /// Joins names with '/' from this node up to the top; with names '', 'src' and 'a.cs' from
        /// the top down it builds 'src/a.cs' and then '/src/a.cs', and a lone node with an empty
        /// name gives '/'.
        /// </summary>
        public string GetCmPath()
        {
            TreeChangedNode curr = this;
            CmAssert.AssertIsNotNull(curr);

            string strPath = curr.Name;

            for (TreeChangedNode parent = curr.Parent;
                 parent != null;
                 parent = parent.Parent)
            {
                strPath = CombineCmPath(parent.Name, strPath);
            }

            if (strPath == string.Empty)  // Root path
                strPath = "/";

            return strPath;
        }

        /// <summary>
        /// Joins names with the OS separator, skipping parents with empty names so no leading
        /// separator appears, and then combines the result with wkPath; 'a.cs' under 'src' under an
        /// empty-named top gives wkPath combined with 'src', the separator and 'a.cs'.
        /// </summary>
        public string GetClientPath(string wkPath)
        {
            TreeChangedNode curr = this;

            CmAssert.AssertIsNotNull(curr);

            string strPath = curr.Name;

            for (TreeChangedNode parent = curr.Parent;
                 parent != null;
                 parent = parent.Parent)
            {
                if (parent.Name.Length == 0)
                    continue;

                strPath = CombineClientPath(parent.Name, strPath);
            }

            strPath = System.IO.Path.Combine(wkPath, strPath);

            return strPath;
        }

        /// <summary>
        /// Returns null when there are no children or when the child at index is not a
        /// TreeChangedNode; an index out of range throws from the list.
        /// </summary>
        public TreeChangedNode GetChildAt(int index)
        {
            if (!HasChildren)
                return null;

            return mChildren[index] as TreeChangedNode;
        }

        protected void CleanChildren()
        {
            if (!HasChildren)
                return;

            mChildren.Clear();
        }

        static string CombineCmPath(string path1, string path2)
        {
            return path1 + "/" + path2;
        }

        /// <summary>
        /// Copies the children into a new ArrayList, so the returned sequence is unaffected if the
        /// node's own list changes during the walk.
        /// </summary>
        public static IEnumerable GetChildrenToContinueWalking(TreeNode node)
        {
            ArrayList retNodes = new ArrayList(node.ChildrenCount);

            foreach (TreeNode child in node.Children)
                retNodes.Add(child);

            return retNodes;
        }

        static string CombineClientPath(string path1, string path2)
        {
            return path1 + System.IO.Path.DirectorySeparatorChar + path2;
        }
    }
}

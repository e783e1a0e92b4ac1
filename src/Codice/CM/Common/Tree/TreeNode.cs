/*
 * Base node of a serializable name tree: each node holds a name, optional revision info, a
 * file-system protection value and a lazily created child list. AddChild rejects a name a sibling
 * already uses, as judged by the shared FSComparer and the overridable AreNamedEqual.
 * AddChildWithoutChecks skips that check. Lookups by name or item id go through virtual hooks that
 * subclasses override to hide some children. The protected static helpers let subclasses share,
 * copy or swap child lists in place. The child list stays null until the first add, and
 * ClearChildren sets it back to null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class TreeNode
    {
        /// <summary>
        /// -1 is the value when no protection is given.
        /// </summary>
        public int ItemFSProtection = -1;

        public TreeNode(string name, RevisionInfo revInfo)
        {
            mName = name;
            mRevInfo = revInfo;
        }

        public TreeNode(string name, RevisionInfo revInfo, int itemfsprot) : this(name, revInfo)
        {
            ItemFSProtection = itemfsprot;
        }

        public RevisionInfo RevInfo { get { return mRevInfo; } set { mRevInfo = value; } }

        public virtual string Name { get { return mName; } set { mName = value; } }

        public virtual object ItemId
        {
            get
            {
                // -1 stands for a node with no revision info.
                if (mRevInfo == null)
                    return -1;
                return mRevInfo.ItemId;
            }
        }

        public void UpdateRevisionInfo(RevisionInfo revInfo)
        {
            mRevInfo = revInfo;
        }

        public bool HasChildren
        {
            get
            {
                if (mChildren == null || mChildren.Count == 0)
                    return false;
                return true;
            }
        }

        public int ChildrenCount
        {
            get
            {
                if (mChildren == null)
                    return 0;
                return mChildren.Count;
            }
        }

        public IEnumerable Children
        {
            // Null until a child is added or after ClearChildren, so callers that iterate must
            // check HasChildren or null first.
            get { return mChildren; }
        }

        public void AddChild(TreeNode node)
        {
            // Subclasses can turn the check off via NeedsCheckAdd; the check throws CmException
            // before anything is added, so a rejected node never lands in the list.
            if (node.NeedsCheckAdd())
                CheckChildren(node);

            if (mChildren == null)
                mChildren = new System.Collections.Generic.List<TreeNode>();

            mChildren.Add(node);
        }

        public void AddChildWithoutChecks(TreeNode node)
        {
            if (mChildren == null)
                mChildren = new System.Collections.Generic.List<TreeNode>();

            mChildren.Add(node);
        }

        public TreeNode GetChild(int index)
        {
            // The index must be in range and the child list must exist.
            return mChildren[index];
        }

        public TreeNode GetChildByName(string name)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                // Returns the first match in insertion order; subclass hooks may refuse to match
                // some children.
                if (child.AreNamedEqual(name))
                    return child;
            }

            return null;
        }

        public TreeNode GetChildByItemId(object itemId)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                if (child.HasSameItemId(itemId))
                    return child;
            }

            return null;
        }

        public void RemoveChildAt(int index)
        {
            mChildren.RemoveAt(index);
        }

        public bool RemoveChild(TreeNode child)
        {
            if (!HasChildren)
                return false;

            // List.Remove matches by Equals, so an equal but distinct node is removed in place of
            // the given one.
            return mChildren.Remove(child);
        }

        public virtual void ClearChildren()
        {
            mChildren = null;
        }

        public ArrayList GetChildrenCopy()
        {
            // Requires a non-null child list, since the ArrayList constructor throws on null; the
            // copy shares the node objects.
            return new ArrayList(mChildren);
        }

        /// <summary>
        /// Equal when names and protection match and both RevInfo are null or share a revision id;
        /// children are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            TreeNode rhs = obj as TreeNode;
            if (rhs == null)
                return false;

            if (this.Name != rhs.Name)
                return false;

            if (this.ItemFSProtection != rhs.ItemFSProtection)
                return false;

            if (this.RevInfo == null || rhs.RevInfo == null)
                return this.RevInfo == rhs.RevInfo;

            return (rhs.RevInfo.Id == this.RevInfo.Id);
        }

        public override int GetHashCode()
        {
            // Hashes by revision id, which Equals requires to match whenever both nodes have
            // RevInfo.
            if (this.RevInfo != null)
                return (int)this.RevInfo.Id;
            else
                return -1;
        }

        public virtual bool NodeChanged(TreeNode node)
        {
            // Both nodes need RevInfo. Differing ids mean changed; with equal ids but different
            // runtime types, the other node's override decides, so a checked-out ChangedNode
            // reports true.
            if (this.RevInfo.Id != node.RevInfo.Id)
                return true;

            //two different node types with the same revision info
            if (this.GetType() != node.GetType())
                return node.NodeChanged(this);

            return false;
        }

        public virtual bool IsDirectory()
        {
            return (RevInfo != null && RevInfo.Type == EnumRevisionType.enDirectory);
        }

        protected virtual bool AreNamedEqual(string name)
        {
            return FSComparer.Get().IsSameName(Name, name);
        }

        protected virtual bool HasSameItemId(object itemId)
        {
            return ItemId.Equals(itemId);
        }

        protected virtual bool NeedsCheckAdd()
        {
            return true;
        }

        /// <summary>
        /// Throws CmException carrying the new name and this node's name when a sibling matches;
        /// deleted or moved-source ChangedNode siblings never match.
        /// </summary>
        protected void CheckChildren(TreeNode node)
        {
            if (mChildren == null)
                return;

            foreach (TreeNode aChild in mChildren)
            {
                if (aChild.AreNamedEqual(node.Name))
                    throw new CmException(
                        "TREE_CANT_ADD_DUPLICATED_NAME", new object[] { node.Name, this.Name });
            }
        }

        public int GetChildrenCountRecursive()
        {
            return GetNodeCountRecursive(this);
        }

        protected int GetNodeCountRecursive(TreeNode node)
        {
            // Counts all descendants but not the node itself: a root with two children, one of
            // which has three, gives 2 + 3 = 5.
            int nNodes = node.ChildrenCount;

            if (!node.HasChildren)
                return nNodes;

            foreach (TreeNode child in node.Children)
            {
                nNodes += child.GetChildrenCountRecursive();
            }

            return nNodes;
        }

        /// <summary>
        /// With bCloneList false both nodes share one list, so adding to either shows in both; with
        /// true, a new list holds the same child nodes.
        /// </summary>
        protected static void ProtectedSetChildren(TreeNode instance, TreeNode node, bool bCloneList )
        {
            if (!bCloneList)
            {
                instance.mChildren = node.mChildren;
                return;
            }

            instance.mChildren = (node.mChildren == null) ? null :
                new System.Collections.Generic.List<TreeNode>(node.mChildren);
        }

        protected static void ProtectedSetChildren( TreeNode instance, List<TreeNode> children )
        {
            instance.mChildren = children;
        }

        protected static void ProtectedReplaceChildByItemId(
            TreeNode instance, TreeNode newNode, object itemId)
        {
            if (!instance.HasChildren)
                return;

            // Replaces every child with a matching item id, not just the first.
            for ( int i = 0; i < instance.mChildren.Count; ++i )
            {
                TreeNode child = instance.mChildren[i];

                // Uses ItemId.Equals directly, so unlike GetChildByItemId it also matches deleted
                // or moved-source ChangedNodes.
                if (child.ItemId.Equals(itemId))
                    instance.mChildren[i] = newNode;
            }
        }

        protected static void ProtectedReplaceChildByReference(
            TreeNode instance, TreeNode newNode, TreeNode oldNode)
        {
            if (!instance.HasChildren)
                return;

            for (int i = 0; i < instance.mChildren.Count; ++i)
            {
                // Matches by reference, ignoring any overridden Equals.
                if (instance.mChildren[i] == oldNode)
                    instance.mChildren[i] = newNode;
            }
        }

        protected static void ProtectedUpdateChild(
            TreeNode instance, TreeNode newChild, int childIndex)
        {
            // The index must be valid and the child list must exist.
            instance.mChildren[childIndex] = newChild;
        }

        protected string mName;
        RevisionInfo mRevInfo = null;
        protected System.Collections.Generic.List<TreeNode> mChildren = null;
    }
}

/*
 * Tree node for one changed entry, carrying a status (added, deleted, moved source or destination,
 * copied, normal), optional check-in data, a checked-out flag and an optional Xlink. It overrides
 * the base lookup hooks so that deleted nodes and move sources are skipped by name and item-id
 * searches and by the duplicate-name check on add. A new entry can therefore share the name of one
 * that was deleted or moved away. Directory detection falls back from revision info to check-in
 * data to having children.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class ChangedNode : TreeNode
    {
        public CheckinItemData CheckinData = null;
        public bool CheckedOut = false;

        public ChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status) :
            base(name, revInfo)
        {
            mStatus = status;
        }

        /// <summary>
        /// Builds an xlinked node with an empty name, no revision info and the enum's default
        /// status; ItemId then returns the Xlink GUID.
        /// </summary>
        public ChangedNode(Xlink xlink) :
            this(string.Empty, null, default(TreeNodeStatus))
        {
            Xlink = xlink;
        }

        /// <summary>
        /// Reports a change when checked out, when revision ids differ, or when the other node's
        /// revision type is the enum default; both nodes need RevInfo unless CheckedOut is set.
        /// </summary>
        public override bool NodeChanged(TreeNode node)
        {
            if (this.CheckedOut)
                return true;

            if (this.RevInfo.Id != node.RevInfo.Id)
                return true;

            if (node.RevInfo.Type == default(EnumRevisionType))
                return true;

            return false;
        }

        public override bool IsDirectory()
        {
            if (RevInfo != null)
                return RevInfo.Type == EnumRevisionType.enDirectory;

            if (CheckinData != null)
                return CheckinData.Type == EnumRevisionType.enDirectory;

            return HasChildren;
        }

        protected override bool AreNamedEqual(string name)
        {
            return !Deleted && !MovedSrc && FSComparer.Get().IsSameName(Name, name);
        }

        protected override bool HasSameItemId(object itemId)
        {
            return !Deleted && !MovedSrc && (this.ItemId.Equals(itemId));
        }

        protected override bool NeedsCheckAdd()
        {
            return !Deleted && !MovedSrc;

        }

        /// <summary>
        /// Xlinked nodes compare by Xlink GUID alone; otherwise both RevInfo must be null, or they
        /// must match on item id, revision id and RepId, after status and name already match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            ChangedNode rhs = obj as ChangedNode;
            if (rhs == null)
                return false;

            if (this.Status != rhs.Status)
                return false;

            if (this.Name != rhs.Name)
                return false;

            if (Xlinked != rhs.Xlinked)
                return false;

            if (Xlinked)
                return Xlink.GUID == rhs.Xlink.GUID;

            if (this.RevInfo == null || rhs.RevInfo == null)
                return this.RevInfo == rhs.RevInfo;

            if (this.RevInfo.ItemId != rhs.RevInfo.ItemId)
                return false;

            if (this.RevInfo.Id != rhs.RevInfo.Id)
                return false;

            return this.RevInfo.RepId.Equals(rhs.RevInfo.RepId);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public TreeNodeStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        public override object ItemId
        {
            get
            {
                if (Xlink != null)
                    return Xlink.GUID;

                if (RevInfo != null)
                    return RevInfo.ItemId;

                // -1 marks a node with neither an Xlink nor revision info.
                return -1;
            }
        }

        public bool Moved { get { return MovedSrc || MovedDst; } }
        public bool MovedSrc { get { return Status == TreeNodeStatus.MovedSrc; } }
        public bool MovedDst { get { return Status == TreeNodeStatus.MovedDst; } }
        public bool Deleted { get { return Status == TreeNodeStatus.Deleted; } }
        public bool Copied { get { return Status == TreeNodeStatus.Copied; } }
        public bool Added { get { return Status == TreeNodeStatus.Added; } }
        public bool Normal { get { return Status == TreeNodeStatus.Normal; } }
        public bool Xlinked { get { return Xlink != null; } }

        protected TreeNodeStatus mStatus = TreeNodeStatus.Normal;

        public Xlink Xlink = null;
    }
}

/*
 * Describes a file or directory revision and copies it field by field. ChangesetToString prints
 * the checkout marker for a checked-out revision and the changeset number otherwise, and
 * RevisionInfoCloner builds a new RevisionInfo from an existing one's public fields and
 * properties.
 */
using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using Codice.CM.Common.Download;

namespace Codice.CM.Common
{
    [Serializable]
    public class RevisionInfo : RepObjectInfo
    {
        public EnumRevisionType Type;
        public long Size;
        public string Hash;
        public long Changeset;

        private bool bCheckedOut = false;
        public bool CheckedOut
        {
            get { return bCheckedOut; }
            set { bCheckedOut = value; }
        }
        /// <summary>
        /// A checked-out revision prints REVNO_CO whatever Changeset holds; otherwise a changeset
        /// of 42 prints "42".
        /// </summary>
        public string ChangesetToString()
        {
            if (bCheckedOut)
                return Constants.REVNO_CO;

            return Changeset.ToString();
        }

        public long ItemId = -1L;
        public long ParentId = -1L;
        public long BranchId = -1L;
    }

    public class RevisionInfoCloner
    {
        public static RevisionInfo CloneRevision(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            // Assigns every field declared by RevisionInfo and its base classes, so any new field
            // has to be added here too.
            RevisionInfo clone = new RevisionInfo();
            clone.BranchId = revInfo.BranchId;
            clone.Changeset = revInfo.Changeset;
            clone.CheckedOut = revInfo.CheckedOut;
            clone.Comment = revInfo.Comment;
            clone.FIdAcl = revInfo.FIdAcl;
            clone.FIdOwner = revInfo.FIdOwner;
            clone.GUID = revInfo.GUID;
            clone.Hash = revInfo.Hash;
            clone.Id = revInfo.Id;
            clone.ItemId = revInfo.ItemId;
            clone.Owner = revInfo.Owner;
            clone.ParentId = revInfo.ParentId;
            clone.RepId = revInfo.RepId;
            clone.Size = revInfo.Size;
            clone.Type = revInfo.Type;
            // The private tick count goes through UtcTimeStamp, which stores the same ticks, so
            // LocalTimeStamp matches as well.
            clone.UtcTimeStamp = revInfo.UtcTimeStamp;
            return clone;
        }
    }
}

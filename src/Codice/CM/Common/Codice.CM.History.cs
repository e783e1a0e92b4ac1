/*
 * Models history entries for branches and revisions. HistoryBase equality and hashing use only Id,
 * so a branch entry and a revision entry with the same Id compare equal, whatever their RepId.
 */
using System;

using Codice.Client.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree.Filter;

namespace Codice.CM.Common
{
    [Serializable]
    public class HistoryBase : RepObjectInfo
    {
        public string Name;

        public override bool Equals(object obj)
        {
            return (obj is HistoryBase && ((HistoryBase)obj).Id == Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }

    [Serializable]
    public class HistoryBranch : HistoryBase
    {
        public long ParentBranchId;
    }

    [Serializable]
    public class HistoryRevision : HistoryBase
    {
        public long ParentRevisionId;
        public long BranchId;
        public long ChangeSet;
        public long Size;

        /// <summary>
        /// Exposes Type as an int; the setter casts without checking that the value is a defined
        /// enum member.
        /// </summary>
        public int IType
        {
            get { return (int)Type; }
            set { Type = (EnumRevisionType)value; }
        }

        public EnumRevisionType Type;

        public string Hash;

        /// <summary>
        /// A changeset of -1 marks a revision that is checked out.
        /// </summary>
        public bool InCheckOut { get { return ChangeSet == -1L; } }
    }
}

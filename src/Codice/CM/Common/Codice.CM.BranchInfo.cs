/*
 * Describes a branch as a repository object and exposes it through IBranchNameResolverData, whose
 * BranchName, ParentBranchId and BranchId properties read the public Name, ParentBranch and
 * inherited Id fields, so either name form changes the same value.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class BranchInfo : RepObjectInfo, IBranchNameResolverData
    {
        public string Name;

        public bool IsSmart = false;

        /// <summary>
        /// The parent branch ID.
        /// </summary>
        public long ParentBranch = -1L;

        /// <summary>
        /// Defaults to -1, like ParentBranch.
        /// </summary>
        public long Changeset = -1L;

        public BranchInfo() :
            base()
        {
        }

        public BranchInfo(string BranchName) : base()
        {
            Name = BranchName;
        }

        public string BranchName
        {
            get { return Name; }
            set { Name = value; }
        }

        public long ParentBranchId
        {
            get { return ParentBranch; }
        }

        public long BranchId
        {
            get { return Id; }
        }
    }
}

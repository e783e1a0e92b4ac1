/*
 * Equality conditions over ACL tables. Each class stores the target value passed to its
 * constructor and, in Matches, compares one column of the current row against it.
 * FindByAclInheritanceEntryInheritedAclId needs two columns to match. FindByAclObjectWithoutOwner
 * compares the owner against the empty seid's id. FindByAclObjectIds tests membership in a set
 * that is built once in the constructor.
 */
using System;
using System.Collections.Generic;
using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.FindConditions
{
    //IF YOU CHANGE THIS BEHAVIOUR PLEASE CHANGE ALSO FindByAclInheritanceEntryAclId()
    internal class FindByAclEntryAclId : IFindCondition<AclEntryRow>
    {
        internal FindByAclEntryAclId(int aclId)
        {
            mTargetAclId = aclId;
    }

        bool IFindCondition<AclEntryRow>.Matches(
            ref AclEntryRow current)
        {
            return current.AclId == mTargetAclId;
        }

        int mTargetAclId;
    }

    internal class FindByAclId : IFindCondition<AclRow>
    {
        internal FindByAclId(int id)
        {
            mTargetId = id;
        }


        bool IFindCondition<AclRow>.Matches(ref AclRow current)
        {
            return (current.Id == mTargetId);
        }


        int mTargetId;
    }

    internal class FindByAclCreatorId : IFindCondition<AclRow>
    {
        internal FindByAclCreatorId(int creatorId)
        {
            mTargetCreatorId = creatorId;
        }


        bool IFindCondition<AclRow>.Matches(ref AclRow current)
        {
            return (current.CreatorId == mTargetCreatorId);
        }


        int mTargetCreatorId;
    }

    /// <summary>
    /// Applies to inheritance entry rows the same AclId equality test that FindByAclEntryAclId
    /// applies to ACL entry rows.
    /// </summary>
    internal class FindByAclInheritanceEntryAclId : IFindCondition<AclInheritanceEntryRow>
    {
        internal FindByAclInheritanceEntryAclId(int aclId)
        {
            mTargetAclId = aclId;
        }


        bool IFindCondition<AclInheritanceEntryRow>.Matches(
            ref AclInheritanceEntryRow current)
        {
            return current.AclId == mTargetAclId;
        }
        int mTargetAclId;
    }

    /// <summary>
    /// Matches one inheritance link: the row's AclId must equal aclId and its InheritedId must
    /// equal parentAclId. A row where only one of the two is equal is rejected.
    /// </summary>
    internal class FindByAclInheritanceEntryInheritedAclId : IFindCondition<AclInheritanceEntryRow>
    {
        internal FindByAclInheritanceEntryInheritedAclId(int aclId, int parentAclId)
        {
            mTargetAclId = aclId;
            mTargetParentAclId = parentAclId;
        }

        bool IFindCondition<AclInheritanceEntryRow>.Matches(
            ref AclInheritanceEntryRow current)
        {
            return current.AclId == mTargetAclId && current.InheritedId == mTargetParentAclId;
        }

        int mTargetAclId;
        int mTargetParentAclId;
    }

    internal class FindByAclObjectId : IFindCondition<AclObjectRow>
    {
        internal FindByAclObjectId(int id)
        {
            mTargetId = id;
        }


        bool IFindCondition<AclObjectRow>.Matches(ref AclObjectRow current)
        {
            return (current.Id == mTargetId);
        }


        int mTargetId;
    }

    /// <summary>
    /// Has no state. An object counts as ownerless when its OwnerId equals the Id of SeidRow.Empty,
    /// so any row whose owner is that id matches.
    /// </summary>
    internal class FindByAclObjectWithoutOwner : IFindCondition<AclObjectRow>
    {
        bool IFindCondition<AclObjectRow>.Matches(ref AclObjectRow current)
        {
            return (current.OwnerId == SeidRow.Empty.Id);
        }
    }

    internal class FindByAclObjectIds : IFindCondition<AclObjectRow>
    {
        /// <summary>
        /// Copies the ids into a HashSet, so each Matches call is a hash lookup and duplicate ids
        /// collapse into one. Each long is narrowed to int so it can be compared with the int row
        /// Id.
        /// </summary>
        internal FindByAclObjectIds(ICollection<long> ids)
        {
            mTargetIds = new HashSet<int>();
            foreach (long id in ids)
            {
                int dateOffset = (int)id;
                mTargetIds.Add(dateOffset);
            }
        }


        bool IFindCondition<AclObjectRow>.Matches(ref AclObjectRow current)
        {
            return (mTargetIds.Contains(current.Id));
        }


        HashSet<int> mTargetIds;
    }
}

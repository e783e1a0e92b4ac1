/*
 * Computes the effective permission of a set of SEIDs against an ACL and all its ancestor ACLs.
 * The Acl is first turned into an AclInfo tree by fetching each parent ACL recursively, from an
 * injected IParentAclRetriever or from the data query layer. The tree is then walked depth first:
 * own entries before inherited ones, and earlier parents before later ones. One override
 * dictionary is shared through the whole walk; override bits seen on an entry are recorded per
 * SEID and removed from entries for that SEID met later. Only entries whose SEID is in the given
 * list take part.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Data;
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm
{
    public class PermissionCalculator
    {
        IParentAclRetriever mRetriever;

        public PermissionCalculator(IParentAclRetriever retriever)
        {
            mRetriever = retriever;
        }

        public Permission GetPermission(Acl acl, IList seids)
        {
            return GetPermission(BuildAclInfo(acl), seids);
        }

        internal Permission GetPermission(AclInfo info, IList seids)
        {
            // A fresh override dictionary per call keeps overrides from one calculation out of
            // another.
            return Override.GetNotOverridden(info, seids, new Dictionary<SEID, Permission>());
        }

        /// <summary>
        /// Recurses until it reaches ACLs with no inheritance. Each parent becomes an element of
        /// Inheritance in the same order as acl.Inheritance; with no inheritance, the Inheritance
        /// field is left unset.
        /// </summary>
        internal AclInfo BuildAclInfo(Acl acl)
        {
            AclInfo result = new AclInfo();
            result.AclId = acl.AclId;
            result.Entries = acl.Entries;
            result.CreatorObject = new SOTInfo(acl.CreatorObject);

            if (acl.Inheritance == null || acl.Inheritance.Length == 0)
                return result;

            result.Inheritance = new AclInfo[acl.Inheritance.Length];

            int i = 0;
            foreach (AclInheritanceEntry aclInheritanceEntry in acl.Inheritance)
            {
                Acl parentAcl = GetParentAcl(acl, aclInheritanceEntry.AclId);

                result.Inheritance[i++] = BuildAclInfo(parentAcl);
            }

            return result;
        }

        /// <summary>
        /// An injected retriever takes precedence over the ACL query from DataQueryFactory.
        /// </summary>
        Acl GetParentAcl(Acl acl, long parentACLId)
        {
            if (mRetriever != null)
                return mRetriever.GetParentAcl(acl, parentACLId);

            return DataQueryFactory.GetAclQuery().GetParentAcl(acl, parentACLId);
        }

        static class Override
        {
            internal static Permission GetNotOverridden(
                AclInfo info,
                IList involvedSeids,
                Dictionary<SEID, Permission> overridePermissionsBySeid)
            {
                Permission result = new Permission();

                // Own entries are processed before the inheritance so their override bits are
                // already in the shared dictionary when parent entries are filtered.
                AddEntries(info.Entries, involvedSeids, overridePermissionsBySeid, result);

                if (info.Inheritance == null || info.Inheritance.Length == 0)
                    return result;

                result.Merge(GetInheritedPermissions(info.Inheritance, involvedSeids, overridePermissionsBySeid));
                return result;
            }

            static void AddEntries(
                AclEntry[] entries,
                IList involvedSeids,
                Dictionary<SEID, Permission> overridePermissionsBySeid,
                Permission result)
            {
                if (entries == null)
                    return;

                foreach (AclEntry entry in entries)
                {
                    if (IsSeidInvolved(entry.Seid, involvedSeids))
                        result.Merge(UpdateOverridePermissions(entry, overridePermissionsBySeid));
                }
            }

            /// <summary>
            /// Linear search using SEID.Equals over the caller's list.
            /// </summary>
            static bool IsSeidInvolved(SEID seid, IList involvedSeids)
            {
                foreach (SEID currentSeid in involvedSeids)
                {
                    if (seid.Equals(currentSeid))
                        return true;
                }

                return false;
            }

            static Permission UpdateOverridePermissions(
                AclEntry entry,
                Dictionary<SEID, Permission> overridePermissionsBySeid)
            {
                Permission overrideExplanationPermission;
                // This is the first entry seen for this SEID, so nothing recorded can be removed
                // from it yet. A dictionary entry holding copies of the override bits is created
                // only when the entry carries some. That way, an earlier entry without overrides
                // never blocks a later one from registering its own.
                if (!overridePermissionsBySeid.TryGetValue(entry.Seid, out overrideExplanationPermission))
                {
                    //first explanation, we don't need to remove permissions
                    if (!ContainsOverriddePermissions(entry.Perm))
                        return entry.Perm;

                    overrideExplanationPermission = new Permission();

                    overrideExplanationPermission.OverrideDenied = entry.Perm.OverrideDenied;
                    overrideExplanationPermission.OverrideGranted = entry.Perm.OverrideGranted;

                    overridePermissionsBySeid[entry.Seid] = overrideExplanationPermission;
                    return entry.Perm;
                }

                // Later entries are cloned before RemoveOverriden so the ACL entry itself is not
                // changed. For example, if an earlier entry for this SEID set an override bit,
                // that bit is stripped here from the permission merged into the result.
                Permission result = (Permission)entry.Perm.Clone();

                //remove all overriden permissions from result
                result.RemoveOverriden(overrideExplanationPermission);

                if (!ContainsOverriddePermissions(entry.Perm))
                    return result;

                // New override bits on this entry are added to the record and apply only to
                // entries met after it.
                overrideExplanationPermission.AddOverrideGranted(entry.Perm.OverrideGranted);
                overrideExplanationPermission.AddOverrideDenied(entry.Perm.OverrideDenied);

                return result;
            }

            static bool ContainsOverriddePermissions(Permission permissions)
            {
                return permissions.OverrideDenied != 0 || permissions.OverrideGranted != 0;
            }

            static Permission GetInheritedPermissions(
                AclInfo[] inheritance,
                IList involvedSeids,
                Dictionary<SEID, Permission> overridePermissionsBySeid)
            {
                // The first parent's result is the base, and later parents are folded in with
                // CombineMerge. All of them share one override dictionary, so overrides from the
                // first parent's whole subtree apply to the later parents.
                Permission result = GetNotOverridden(inheritance[0], involvedSeids, overridePermissionsBySeid);

                if (inheritance.Length == 1)
                    return result;

                for (int i = 1; i < inheritance.Length; i++)
                    result.CombineMerge(GetNotOverridden(inheritance[i], involvedSeids, overridePermissionsBySeid));

                return result;
            }
        }

        /// <summary>
        /// Wraps the creator SOT so it can be stored as AclInfo.CreatorObject.
        /// </summary>
        internal class SOTInfo : ObjectInfo
        {
            public SOT sot;

            public SOTInfo(SOT sot)
            {
                this.sot = sot;
            }
        }

        public interface IParentAclRetriever
        {
            Acl GetParentAcl(Acl acl, long parentAclId);
        }
    }
}

/*
 * Edits the inheritance links between the ACLs of security objects, using AclStore for every read
 * and write and clearing its caches after each change. An object whose current ACL has another
 * creator object first gets a new ACL of its own, so changes land on an ACL created for that
 * object. AddInheritance also refuses a link that would form a cycle, found by walking the
 * inheritance tree supplied by AclCalculator.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    // Inheritance Methods
    public class Inheritance
    {
        /// <summary>
        /// Supplies the AclInfo inheritance trees used for cycle checks and the computed permission
        /// entries copied by RemoveInheritance.
        /// </summary>
        private AclCalculator mAclCalculator = new AclCalculator();
        internal Inheritance()
        {
        }

        /// <summary>
        /// Makes obj inherit from the ACL of parentAclOwner. With bClear false, nothing changes
        /// when that ACL is already inherited directly or indirectly. With bClear true, the
        /// existing inheritance and entries are replaced by the single parent link.
        /// </summary>
        internal void AddInheritance(SOT obj, SOT parentAclOwner, bool bClear)
        {
            Acl acl = AclStore.Get().GetAcl(obj);
            Acl parentAcl = AclStore.Get().GetAcl(parentAclOwner);

            if (AclIdAlreadyInherited(mAclCalculator.GetAclInfo(acl), parentAcl.AclId)
                && !bClear)
                return;

            // If the parent already inherits from the child's ACL, the new link would form a
            // cycle.
            if (AclIdAlreadyInherited(mAclCalculator.GetAclInfo(parentAcl), acl.AclId))
                throw new Codice.CM.Common.CmSecurityException("SECURITY_NEW_PARENT_INHERITS_FROM_CHILD");

            // The parent gets an ACL created for it that inherits from the one it used before, and
            // the child then links to that new ACL.
            if (!IsCreatorObject(parentAclOwner, parentAcl))
            {
                Acl newAclParent = new Acl();
                newAclParent.CreatorObject = parentAclOwner;
                newAclParent.Inheritance = new AclInheritanceEntry[1];
                newAclParent.Inheritance[0] = new AclInheritanceEntry();
                newAclParent.Inheritance[0].AclId = parentAcl.AclId;

                AclStore.Get().CreateAcl(parentAclOwner, newAclParent);
                AclStore.Get().UpdateObjectAcl(parentAclOwner, newAclParent.AclId);
                parentAcl = AclStore.Get().GetAcl(parentAclOwner);
            }

            if (IsCreatorObject(obj, acl))
            {
                // Add the new inheritance to the existing acl
                Acl aclObj = acl;
                int size = (aclObj.Inheritance != null) ? aclObj.Inheritance.Length : 0;

                if (bClear)
                    size = 0;

                AclInheritanceEntry[] inheritance = new AclInheritanceEntry[size + 1];

                // When bClear is set, size is 0 and the existing entries are not copied into the
                // one-slot array.
                if (aclObj.Inheritance != null && !bClear)
                    aclObj.Inheritance.CopyTo(inheritance, 0);

                inheritance[inheritance.Length - 1] = new AclInheritanceEntry();
                inheritance[inheritance.Length - 1].AclId = parentAcl.AclId;

                aclObj.Inheritance = inheritance;

                if (bClear)
                    aclObj.Entries = new AclEntry[0];

                AclStore.Get().UpdateAcl(obj, aclObj);
            }
            else
            {
                // Create a new ACL
                Acl newAcl = new Acl();
                newAcl.CreatorObject = obj;

                // A new ACL inherits from the parent first and, unless clearing, from the ACL the
                // object used until now. An object on ACL 10 linked to a parent on ACL 20 gets a
                // new ACL with inheritance [20, 10].
                int numInheritances = (bClear)?1:2;
                newAcl.Inheritance = new AclInheritanceEntry[numInheritances];
                newAcl.Inheritance[0] = new AclInheritanceEntry();
                newAcl.Inheritance[0].AclId = parentAcl.AclId;

                if (!bClear)
                {
                    newAcl.Inheritance[1] = new AclInheritanceEntry();
                    newAcl.Inheritance[1].AclId = acl.AclId;
                }

                AclStore.Get().CreateAcl(obj, newAcl);
            }

            // Force Cache Clear
            AclStore.Get().Clear(obj);
        }

        /// <summary>
        /// Swaps the first inheritance entry pointing at src's ACL for dst's ACL. It acts only on
        /// ACLs created for sot, and nothing is written when no entry matched. The cache is cleared
        /// first so the ACL read is current.
        /// </summary>
        internal void ReplaceInheritance(SOT sot, SOT src, SOT dst)
        {
            // Force Cache Clear
            AclStore.Get().Clear(sot);

            Acl acl = AclStore.Get().GetAcl(sot);

            if (acl.Inheritance == null || acl.Inheritance.Length==0)
                return;

            if (!IsCreatorObject(sot, acl) || acl.AclId == -1)
                return;

            Acl srcAcl = AclStore.Get().GetAcl(src);
            Acl dstAcl = AclStore.Get().GetAcl(dst);

            bool bInheritanceReplaced = false;

            for (int i=0; i<acl.Inheritance.Length; i++)
                if (acl.Inheritance[i].AclId == srcAcl.AclId)
                {
                    acl.Inheritance[i].AclId = dstAcl.AclId;
                    bInheritanceReplaced = true;
                    break;
                }
            
            if (!bInheritanceReplaced)
                return;

            AclStore.Get().UpdateAcl(sot, acl);

            // Force Cache Clear
            AclStore.Get().Clear(sot);
        }

        /// <summary>
        /// Drops the inheritance of sot's ACL. With bCopy, the entries are replaced by the
        /// permissions calculated from the ACL before the change, so the effective permissions
        /// carry over.
        /// </summary>
        internal void RemoveInheritance(SOT sot, bool bCopy)
        {
            Acl acl = AclStore.Get().GetAcl(sot);

            if (IsCreatorObject(sot, acl) && acl.AclId != -1)
            {
                Acl updatedAcl = acl;
                
                if (bCopy)
                    updatedAcl.Entries = mAclCalculator.GetCalculatedPermissions(acl);

                updatedAcl.Inheritance = null;
                AclStore.Get().UpdateAcl(sot, updatedAcl);
            }
            else
            {
                Acl newAcl = new Acl();
                newAcl.CreatorObject = sot;
                newAcl.Inheritance = null;

                if (bCopy)
                    newAcl.Entries = mAclCalculator.GetCalculatedPermissions(acl);

                AclStore.Get().CreateAcl(sot, newAcl);
            }

            // Force Cache Clear
            AclStore.Get().Clear(sot);
        }

        /// <summary>
        /// The ACL counts as sot's own only when its CreatorObject equals sot.
        /// </summary>
        internal static bool IsCreatorObject(SOT sot, Acl acl)
        {
            return acl.CreatorObject.Equals(sot);
        }

        /// <summary>
        /// Checks direct entries before recursing into each one. If A inherits B and B inherits C,
        /// searching A's info for C finds no direct match and then finds C among B's entries.
        /// </summary>
        private bool AclIdAlreadyInherited(AclInfo aclInfo, long aclId)
        {
            if (aclInfo.Inheritance == null || aclInfo.Inheritance.Length == 0)
                return false;

            // First, we search for directs acls
            foreach (AclInfo inheritanceEntry in aclInfo.Inheritance)
            {
                if (inheritanceEntry.AclId == aclId)
                    return true;
            }

            // Did not find directs acls, then search for indirects (recursively)
            foreach (AclInfo inheritanceEntry in aclInfo.Inheritance)
            {
                if (AclIdAlreadyInherited(inheritanceEntry, aclId))
                    return true;
            }

            return false;
        }
    }
}

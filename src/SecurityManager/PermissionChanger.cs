/*
 * Adds, changes and removes permission entries in an object's ACL for one SEID, working on the ACL
 * that AclStore returns for a secured object. SetPermissions edits that ACL in place when the
 * object owns it, and otherwise creates a new ACL for the object that inherits from the ACL it was
 * given. RemovePermissions only works on an owned ACL and an entry that is not inherited. Every
 * public path clears the object in AclStore before reading and again after writing. Entries are
 * kept as a plain array that is rebuilt whenever an entry is added or removed.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    /// <summary>
    /// Holds the User of one organization, which both edit paths use to check that a SEID is known
    /// before it goes into an ACL.
    /// </summary>
    internal class PermissionChanger
    {
        private static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Security");

        internal PermissionChanger(User user)
        {
            mUser = user;
        }

        /// <summary>
        /// Sets the four permission masks for the SEID. When the object owns its ACL and that ACL
        /// has a real id (not -1), the ACL is modified in place. Otherwise the ACL that GetAcl
        /// returned becomes the parent of a new ACL whose only entry is this SEID.
        /// </summary>
        internal void SetPermissions(
            SOT sot,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            // Clear is called on the object both before the ACL is read and after it is written,
            // so the change is bracketed on both sides.
            AclStore.Get().Clear(sot);

            Acl objAcl = AclStore.Get().GetAcl(sot);

            // An ACL with id -1 is not edited in place, even when it is the object's own ACL; it
            // goes through CreateAcl like an inherited one.
            if (Inheritance.IsCreatorObject(sot, objAcl) &&
                objAcl.AclId != -1)
            {
                ModifyAcl(sot,
                    objAcl,
                    seid,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied);
            }
            else
            {
                CreateAcl(
                    sot,
                    seid,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied,
                    objAcl);
            }

            AclStore.Get().Clear(sot);
        }

        /// <summary>
        /// Deletes the SEID's own entry from the object's ACL. It throws if the object has no ACL
        /// of its own, or if the SEID is not among its non-inherited entries.
        /// </summary>
        internal void RemovePermissions(SOT sot, SEID seid)
        {
            AclStore.Get().Clear(sot);

            Acl objAcl = AclStore.Get().GetAcl(sot);

            if (!Inheritance.IsCreatorObject(sot, objAcl))
                throw new CmException("SECURITY_OBJECT_DOESNT_HAVE_ACL");

            if (!objAcl.IsSEIDInNonInheritedEntries(seid))
                throw new CmException("SECURITY_SEID_IS_INHERITED");

            RemoveSEIDFromAcl(sot, objAcl, seid);

            AclStore.Get().Clear(sot);
        }

        /// <summary>
        /// Checks the SEID, then stores a new ACL for the object that links to parentAcl through a
        /// single inheritance entry.
        /// </summary>
        private void CreateAcl(
            SOT sot,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Acl parentAcl)
        {
            mUser.CheckIsKnownSeid(seid);

            Acl acl = NewAcl(
                sot,
                seid,
                granted,
                denied,
                overrideGranted,
                overrideDenied,
                parentAcl);

            AclStore.Get().CreateAcl(sot, acl);
        }

        /// <summary>
        /// Edits the given ACL object directly and then writes it back with UpdateAcl. The caller's
        /// objAcl is the same instance that gets changed.
        /// </summary>
        private void ModifyAcl(
            SOT sot,
            Acl objAcl,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            Acl acl = objAcl;

            SetPermission(
                acl,
                seid,
                granted,
                denied,
                overrideGranted,
                overrideDenied);

            AclStore.Get().UpdateAcl(sot, acl);
        }

        /// <summary>
        /// Finds the first entry with the SEID, drops it and saves the ACL. It throws
        /// SECURITY_SEID_NOT_IN_ACL_CANT_REMOVE when no entry matches.
        /// </summary>
        private void RemoveSEIDFromAcl(
            SOT sot,
            Acl objAcl,
            SEID seid)
        {
            int entryIndex = -1;

            for (int i = 0; i < objAcl.Entries.Length; i++)
            {
                if (objAcl.Entries[i].Seid.Equals(seid))
                {
                    entryIndex = i;
                    break;
                }
            }

            if (entryIndex == -1)
                throw new CmException("SECURITY_SEID_NOT_IN_ACL_CANT_REMOVE");

            RemoveEntry(objAcl, entryIndex);

            AclStore.Get().UpdateAcl(sot, objAcl);
        }

        /// <summary>
        /// If the SEID has no non-inherited entry, a new entry is appended; otherwise the existing
        /// one is overwritten. Either path may end with no entry for the SEID, because all-empty
        /// masks are not stored.
        /// </summary>
        private void SetPermission(
            Acl acl,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            mUser.CheckIsKnownSeid(seid);

            if (!acl.IsSEIDInNonInheritedEntries(seid))
            {
                CreateEntry(
                    acl,
                    seid,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied);
            }
            else
            {
                UpdateEntry(acl,
                    seid,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied);
            }

            mLog.Debug("END SetPermission");
        }

        /// <summary>
        /// Appends an entry for the SEID by copying the array into one that is a slot longer. For
        /// example, 2 entries become an array of 3 with the new entry at index 2. A null Entries
        /// array becomes a 1-element array.
        /// </summary>
        private void CreateEntry(
            Acl acl,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            // When all four masks are NO_PERMISSIONS nothing is added, so an empty entry is never
            // created.
            if (granted == Permissions.NO_PERMISSIONS &&
                denied == Permissions.NO_PERMISSIONS &&
                overrideGranted == Permissions.NO_PERMISSIONS &&
                overrideDenied == Permissions.NO_PERMISSIONS)
            {
                mLog.Debug("END SetPermission: nodata");
                return;
            }

            AclEntry[] entries;

            if (acl.Entries == null)
            {
                entries = new AclEntry[1];
            }
            else
            {
                entries = new AclEntry[acl.Entries.Length + 1];
                acl.Entries.CopyTo(entries, 0);
            }

            AclEntry newAclEntry = NewAclEntry(
                seid,
                granted,
                denied,
                overrideGranted,
                overrideDenied);

            entries[entries.Length - 1] = newAclEntry;
            acl.Entries = entries;
        }

        /// <summary>
        /// Overwrites all four masks of the first entry whose SEID matches. If all four are now
        /// NO_PERMISSIONS, that entry is removed, so setting empty masks works like a removal.
        /// </summary>
        private void UpdateEntry(
            Acl acl,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            int entryIndex = -1;

            for (int i = 0; i < acl.Entries.Length; i++)
            {
                if (acl.Entries[i].Seid.Equals(seid))
                {
                    acl.Entries[i].Perm.Granted = granted;
                    acl.Entries[i].Perm.Denied = denied;
                    acl.Entries[i].Perm.OverrideGranted = overrideGranted;
                    acl.Entries[i].Perm.OverrideDenied = overrideDenied;
                    entryIndex = i;
                    break;
                }
            }

            if (acl.Entries[entryIndex].Perm.Granted == Permissions.NO_PERMISSIONS &&
                acl.Entries[entryIndex].Perm.Denied == Permissions.NO_PERMISSIONS &&
                acl.Entries[entryIndex].Perm.OverrideGranted == Permissions.NO_PERMISSIONS &&
                acl.Entries[entryIndex].Perm.OverrideDenied == Permissions.NO_PERMISSIONS)
                RemoveEntry(acl, entryIndex);
        }

        /// <summary>
        /// Builds an array one shorter than Entries. Elements before the index keep their place and
        /// those after it shift down by one. For example, removing index 1 from [a,b,c,d] gives
        /// [a,c,d].
        /// </summary>
        private void RemoveEntry(Acl acl, int entryToRemove)
        {
            AclEntry[] resultingEntries = new AclEntry[acl.Entries.Length - 1];

            for (int i = 0; i < acl.Entries.Length; i++)
            {
                if (i < entryToRemove)
                {
                    resultingEntries[i] = acl.Entries[i];
                }
                else if (i > entryToRemove)
                {
                    resultingEntries[i - 1] = acl.Entries[i];
                }
            }

            acl.Entries = resultingEntries;
        }

        /// <summary>
        /// The new ACL has this object as its creator, one entry for the SEID, and one inheritance
        /// link holding parentAcl's AclId.
        /// </summary>
        private static Acl NewAcl(
            SOT sot,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Acl parentAcl)
        {
            Acl result = new Acl();
            result.CreatorObject = sot;
            result.Entries = new AclEntry[1];
            result.Entries[0] = NewAclEntry(seid, granted, denied, overrideGranted, overrideDenied);
            result.Inheritance = new AclInheritanceEntry[1];
            result.Inheritance[0] = new AclInheritanceEntry();
            result.Inheritance[0].AclId = parentAcl.AclId;
            return result;
        }

        /// <summary>
        /// Wraps the SEID and its four masks (granted, denied, override granted, override denied)
        /// in a new AclEntry with its own Permission object.
        /// </summary>
        private static AclEntry NewAclEntry(
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            AclEntry result = new AclEntry();
            result.Seid = seid;
            result.Perm = new Permission();
            result.Perm.Granted = granted;
            result.Perm.Denied = denied;
            result.Perm.OverrideGranted = overrideGranted;
            result.Perm.OverrideDenied = overrideDenied;
            return result;
        }

        private readonly User mUser;
    }
}

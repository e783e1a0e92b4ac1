/*
 * Holds an access control list as an array of per-SEID permission entries plus a list of inherited
 * ACL ids, and folds another ACL into it. Merge and MergePath both go through DoMerge, which
 * rebuilds Entries and Inheritance as new arrays: SEIDs not yet present are appended as cloned
 * entries, and inherited ids not yet present are appended. The two differ only for a SEID already
 * present. Merge defers to Permission.Merge, while MergePath combines the granted and denied bits
 * separately and honours each side's override masks. Clone produces a deep copy of the creator
 * object, the entries and the inheritance ids.
 */
using System;
using System.Collections;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    [Serializable]
    public class Acl : ICloneable
    {
        public SOT CreatorObject;
        /// <summary>
        /// Starts at -1; Clone copies it as it is and merging never changes it.
        /// </summary>
        public long AclId = -1;
        /// <summary>
        /// May be null; every reader below treats null as no entries, and merging assigns a rebuilt
        /// array instead of editing this one.
        /// </summary>
        public AclEntry[] Entries;
        /// <summary>
        /// Ids of the ACLs this one inherits from; may also be null, and merging adds an incoming
        /// id only if it is not already here.
        /// </summary>
        public AclInheritanceEntry[] Inheritance;

        // Checks if the given seid is present in the non-inherited
        // part of the ACL.
        public bool IsSEIDInNonInheritedEntries(SEID seid)
        {
            // A null or empty entry list cannot hold the SEID, so this returns false without
            // searching.
            if (Entries == null || Entries.Length == 0)
                return false;

            foreach (AclEntry entry in Entries)
            {
                if (entry.Seid.Equals(seid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For SEIDs both ACLs share, the result is whatever Permission.Merge makes of the two
        /// permissions.
        /// </summary>
        public void Merge(Acl acl)
        {
            DoMerge(acl, false);
        }

        /// <summary>
        /// For SEIDs both ACLs share, the override masks decide each bit; see ProcessPermissions.
        /// </summary>
        public void MergePath(Acl acl)
        {
            DoMerge(acl, true);
        }

        public virtual object Clone()
        {
            Acl result = new Acl();

            result.AclId = AclId;
            result.CreatorObject = (SOT)CreatorObject.Clone();

            CloneEntries(result);
            CloneInheritance(result);

            return result;
        }

        protected void CloneEntries(Acl result)
        {
            // A null source leaves result.Entries as new Acl() left it.
            if (Entries == null)
                return;

            // Each entry is rebuilt with a cloned SEID and Permission, so the copy shares no entry
            // objects with this ACL.
            result.Entries = new AclEntry[Entries.Length];
            for (int i = 0; i < Entries.Length; i++)
            {
                result.Entries[i] = new AclEntry();
                result.Entries[i].Seid = (SEID)Entries[i].Seid.Clone();
                result.Entries[i].Perm = (Permission)Entries[i].Perm.Clone();
            }
        }

        protected void CloneInheritance(Acl result)
        {
            if (Inheritance == null)
                return;

            // Only AclId is copied into each new inheritance entry.
            result.Inheritance = new AclInheritanceEntry[Inheritance.Length];
            for (int i = 0; i < Inheritance.Length; i++)
            {
                result.Inheritance[i] = new AclInheritanceEntry();
                result.Inheritance[i].AclId = Inheritance[i].AclId;
            }
        }

        void DoMerge(Acl acl, bool bMergePathAcl)
        {
            // Entries and Inheritance are merged independently; neither step reads the other's
            // output.
            Entries = MergeEntries(acl.Entries, bMergePathAcl);
            Inheritance = MergeInheritance(acl.Inheritance);
        }

        AclEntry[] MergeEntries(
            AclEntry[] aclEntries, bool bMergePathAcl)
        {
            // A null incoming list leaves Entries as it is, even if that is null.
            if (aclEntries == null)
                return Entries;

            ArrayList entries;

            // The working list starts with the same entry objects as Entries, so an entry that
            // MergeEntry changes in place shows up in the returned array.
            if (Entries != null)
                entries = new ArrayList(Entries);
            else
                entries = new ArrayList();

            foreach (AclEntry entry in aclEntries)
            {
                MergeEntry(entry, entries, bMergePathAcl);
            }

            return (AclEntry[])entries.ToArray(typeof(AclEntry));
        }

        void MergeEntry(AclEntry dstentry, ArrayList entries, bool bMergePathAclEntry)
        {
            // The lookup searches Entries as it was before this merge, not the list being built.
            AclEntry currentEntry = FindEntry(dstentry.Seid);

            if (currentEntry == null)
            {
                // An unknown SEID is added as a clone, so later changes to this ACL do not reach
                // the incoming ACL's objects.
                AclEntry newEntry = new AclEntry();
                newEntry.Seid = (SEID)dstentry.Seid.Clone();
                newEntry.Perm = (Permission)dstentry.Perm.Clone();
                entries.Add(newEntry);
                return;
            }

            if (bMergePathAclEntry)
            {
                CombineEntriesFilteringOverrides(currentEntry, dstentry);
                return;
            }

            currentEntry.Perm.Merge(dstentry.Perm);
        }

        AclInheritanceEntry[] MergeInheritance(
            AclInheritanceEntry[] aclInheritance)
        {
            // A null incoming list leaves Inheritance unchanged, even if null.
            if (aclInheritance == null)
                return Inheritance;

            ArrayList inheritance;

            if (Inheritance != null)
                inheritance = new ArrayList(Inheritance);
            else
                inheritance = new ArrayList();

            foreach (AclInheritanceEntry inheritanceEntry in aclInheritance)
            {
                // Ids already in Inheritance are skipped; ids that are added go in as the incoming
                // objects, not copies.
                if (FindInheritance(inheritanceEntry.AclId) == null)
                    inheritance.Add(inheritanceEntry);
            }

            return (AclInheritanceEntry[])inheritance.ToArray(
                typeof(AclInheritanceEntry));
        }

        AclEntry FindEntry(SEID seid)
        {
            if (Entries == null)
                return null;

            foreach (AclEntry entry in Entries)
            {
                if (entry.Seid.Equals(seid))
                    return entry;
            }
            return null;
        }

        AclInheritanceEntry FindInheritance(long aclId)
        {
            if (Inheritance == null)
                return null;

            foreach (AclInheritanceEntry item in Inheritance)
            {
                if (item.AclId == aclId)
                    return item;
            }
            return null;
        }

        void CombineEntriesFilteringOverrides(
            AclEntry currentEntry, AclEntry pathEntry)
        {
            if (pathEntry == null)
                return;

            // Granted and denied bits are combined in two separate passes, each with its own
            // override mask.
            ProcessGrantedPermissions(
                currentEntry, pathEntry.Perm.Granted, pathEntry.Perm.OverrideGranted);
            ProcessDeniedPermissions(
                currentEntry, pathEntry.Perm.Denied, pathEntry.Perm.OverrideDenied);
        }

        void ProcessGrantedPermissions(
            AclEntry currentEntry,
            Permissions entryPerm, Permissions entryMask)
        {
            ProcessPermissions(currentEntry, entryPerm, entryMask, true);
        }

        void ProcessDeniedPermissions(
            AclEntry currentEntry,
            Permissions entryPerm, Permissions entryMask)
        {
            ProcessPermissions(currentEntry, entryPerm, entryMask, false);
        }

        /// <summary>
        /// Combines one side, granted or denied, of a shared entry with the path entry. A mask bit
        /// marks a value that overrides the other side. A bit in only one side's mask keeps that
        /// side's value, a bit in both masks or in neither takes the union of the two values, and
        /// the new mask is the union of both masks.
        /// </summary>
        void ProcessPermissions(AclEntry currentEntry,
            Permissions entryPerm, Permissions entryMask, bool bIsGranted)
        {
            Permissions currentPerm = GetCurrentPerm(currentEntry, bIsGranted);
            Permissions currentMask = GetCurrentMask(currentEntry, bIsGranted);

            Permissions mergedMask = currentMask | entryMask;
            Permissions permPlusCurrent = currentPerm | entryPerm;

            // Bits that neither side overrides take the union of both values.
            Permissions permAffectedOnlyByMaskEntry =
                (permPlusCurrent & ~(mergedMask));

            Permissions entryPermUnaffectedByCurrentMask =
                entryMask & ~(currentMask);

            Permissions currentPermUnaffectedByEntryMask =
                currentMask & ~(entryMask);

            Permissions permAffectedByBothMasks = currentMask & entryMask;

            // Bits that only the path entry overrides take the path entry's value.
            Permissions entryPermAffectedOnlyByCurrentMask =
                entryPerm & entryPermUnaffectedByCurrentMask;

            // Bits that only the current entry overrides keep the current value.
            Permissions entryPermAffectedOnlyByCurrentPerm =
                currentPerm & currentPermUnaffectedByEntryMask;

            // Bits that both sides override take the union of both values.
            Permissions entryPermAffectedByBothMasks =
                permPlusCurrent & permAffectedByBothMasks;

            // Example: current perm 3 with mask 2, and path perm 4 with mask 1. Bit 1 is
            // overridden only by the path, which lacks it, so it drops. Bit 2 is overridden only
            // by the current entry, which has it, so it stays. Bit 4 is unmasked and comes from
            // the path. This gives perm 6 and mask 3.
            Permissions resultPerm = permAffectedOnlyByMaskEntry |
                entryPermAffectedOnlyByCurrentMask |
                entryPermAffectedOnlyByCurrentPerm |
                entryPermAffectedByBothMasks;

            // Both values were computed from the old perm and mask, so the order of the two
            // setters does not matter.
            SetCurrentPerm(currentEntry, resultPerm, bIsGranted);
            SetCurrentMask(currentEntry, mergedMask, bIsGranted);
        }

        /// <summary>
        /// These four accessors map bIsGranted true to Granted and OverrideGranted, and false to
        /// Denied and OverrideDenied.
        /// </summary>
        Permissions GetCurrentPerm(AclEntry currentEntry, bool bIsGranted)
        {
            if (bIsGranted)
                return currentEntry.Perm.Granted;

            return currentEntry.Perm.Denied;
        }

        Permissions GetCurrentMask(AclEntry currentEntry, bool bIsGranted)
        {
            if (bIsGranted)
                return currentEntry.Perm.OverrideGranted;

            return currentEntry.Perm.OverrideDenied;
        }

        void SetCurrentPerm(AclEntry entry, Permissions permissions, bool bIsGranted)
        {
            if (bIsGranted)
            {
                entry.Perm.Granted = permissions;
                return;
            }

            entry.Perm.Denied = permissions;
        }

        void SetCurrentMask(AclEntry entry, Permissions overridenMask, bool bIsGranted)
        {
            if (bIsGranted)
            {
                entry.Perm.OverrideGranted = overridenMask;
                return;
            }

            entry.Perm.OverrideDenied = overridenMask;
        }
    }
}

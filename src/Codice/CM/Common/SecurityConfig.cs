using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Access Control list
    /// </summary>
    [Serializable]
    public class AclEntry
    {
        /// <summary>
        /// Identification of the user or group.
        /// </summary>
        public SEID Seid;

        /// <summary>
        /// Overall permission for the user or group
        /// </summary>
        public Permission Perm = new Permission();
    }

    /// <summary>
    /// Information about ACL
    /// </summary>
    [Serializable]
    public class AclInfo
    {
        public long AclId;
        public ObjectInfo CreatorObject;
        public AclEntry[] Entries;
        public AclInfo[] Inheritance;

        /// <summary>
        /// Indicates if security should be coupled to the associated
        /// secured object owner. If this flag is set, then security 
        /// will never be calculated.
        /// </summary>
        public bool bSecuredObjectIsCreator;
    }

    /// <summary>
    /// Information about ACL inheritance (the AclId of the ACL the specific ACL inherits)
    /// </summary>
    [Serializable]
    public class AclInheritanceEntry
    {
        public long AclId;
    }

    /// <summary>
    /// Granted, denied and overridden permissions, which can be cloned.
    /// </summary>
    [Serializable]
    public class Permission : ICloneable
    {
        /// <summary>
        /// Grant the permissions.
        /// </summary>
        /// <param name="permissions">Permissions to be added.</param>
        public void Grant(Permissions permissions)
        {
            // Granting also clears any denial of the same bits, so the two sets stay separate.
            AddGranted(permissions);
            RemoveDenied(permissions);
        }

        /// <summary>
        /// Deny the permissions.
        /// </summary>
        /// <param name="permissions">Permissions to be added.</param>
        public void Deny(Permissions permissions)
        {
            // Denying also clears any grant of the same bits.
            AddDenied(permissions);
            RemoveGranted(permissions);
        }

        /// <summary>
        /// Override grant of permissions.
        /// </summary>
        /// <param name="permissions">Permissions to be added.</param>
        public void OverrideGrant(Permissions permissions)
        {
            // Override sets are changed on their own; Grant and Deny leave them alone.
            AddOverrideGranted(permissions);
        }

        /// <summary>
        /// Override deny of permissions.
        /// </summary>
        /// <param name="permissions">Permissions to be added.</param>
        public void OverrideDeny(Permissions permissions)
        {
            AddOverrideDenied(permissions);
        }

        public void AddGranted(Permissions permissions)
        {
            mGranted |= permissions;
        }

        public void CombineGranted(Permissions permissions)
        {
            // Intersection: only bits granted in both remain.
            mGranted &= permissions;
        }

        public void AddDenied(Permissions permissions)
        {
            mDenied |= permissions;
        }

        public void AddOverrideGranted(Permissions permissions)
        {
            mOverrideGranted |= permissions;
        }

        public void AddOverrideDenied(Permissions permissions)
        {
            mOverrideDenied |= permissions;
        }

        public void RemoveGranted(Permissions permissions)
        {
            mGranted = mGranted & ~permissions;
        }

        public void RemoveDenied(Permissions permissions)
        {
            mDenied = mDenied & ~permissions;
        }

        public void RemoveOverrideGranted(Permissions permissions)
        {
            mOverrideGranted = mOverrideGranted & ~permissions;
        }

        public void RemoveOverrideDenied(Permissions permissions)
        {
            mOverrideDenied = mOverrideDenied & ~permissions;
        }

        public Permissions Get()
        {
            // Denial wins. For example, Granted 0b111 with Denied 0b010 gives effective 0b101.
            return (mGranted & ~mDenied);
        }

        public bool Check(Permissions permissions)
        {
            // All the requested bits must be effective, not just some of them.
            return ((Get() & permissions) == permissions);
        }

        public bool Check(Permissions permissions, out Permissions deniedPermissions)
        {
            // Reports exactly the requested bits that are not effective. For example, requesting
            // 0b011 with effective 0b001 reports 0b010.
            deniedPermissions = (permissions & ~(Get() & permissions));
            return Check(permissions);
        }

        public Permissions Granted
        {
            get { return mGranted; }
            set { mGranted = value; }
        }

        public Permissions Denied
        {
            get { return mDenied; }
            set { mDenied = value; }
        }

        public Permissions OverrideGranted
        {
            get { return mOverrideGranted; }
            set { mOverrideGranted = value; }
        }

        public Permissions OverrideDenied
        {
            get { return mOverrideDenied; }
            set { mOverrideDenied = value; }
        }

        public bool AreGranted(Permissions permissions)
        {
            return ((mGranted & permissions) == permissions);
        }

        public bool AreDenied(Permissions permissions)
        {
            return ((mDenied & permissions) == permissions);
        }

        public bool AreOverrideGranted(Permissions permissions)
        {
            return ((mOverrideGranted & permissions) == permissions);
        }

        public bool AreOverrideDenied(Permissions permissions)
        {
            return ((mOverrideDenied & permissions) == permissions);
        }

        public void Merge(Permission perm)
        {
            if (perm == null)
            {
                return;
            }

            // Merging is a union of all four sets, so a denial from either side survives the
            // merge.
            AddGranted(perm.Granted);
            AddDenied(perm.Denied);
            AddOverrideGranted(perm.OverrideGranted);
            AddOverrideDenied(perm.OverrideDenied);
        }

        public void CombineMerge(Permission perm)
        {
            if (perm == null)
            {
                return;
            }

            // Combining intersects the grants but unions the denials, so the result is the
            // stricter of the two; override sets are not changed.
            CombineGranted(perm.Granted);
            AddDenied(perm.Denied);
         }

        public object Clone()
        {
            Permission newPermission = new Permission();
            newPermission.mGranted = this.mGranted;
            newPermission.mDenied = this.mDenied;
            newPermission.mOverrideGranted = this.mOverrideGranted;
            newPermission.mOverrideDenied = this.mOverrideDenied;
            return newPermission;
        }

        /// <summary>
        /// perm must not be null. The other permission's overrides take away this one's matching
        /// grants and denials.
        /// </summary>
        public void RemoveOverriden(Permission perm)
        {
            RemoveGranted(perm.OverrideGranted);
            RemoveDenied(perm.OverrideDenied);
        }

        /// <summary>
        /// Permissions that are explicitly granted to the user.
        /// </summary>
        Permissions mGranted;

        /// <summary>
        /// Permissions that are explicitly denied to the user.
        /// </summary>
        Permissions mDenied;

        /// <summary>
        /// Overridden granted permissions that are explicitly granted to the user.
        /// </summary>
        Permissions mOverrideGranted;

        /// <summary>
        /// Overridden denied permissions that are explicitly denied to the user.
        /// </summary>
        Permissions mOverrideDenied;
    }
}

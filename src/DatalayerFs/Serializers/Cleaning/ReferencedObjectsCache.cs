using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers.Cleaning
{
    /// <summary>
    /// ReferencedObjectsCache caches ids, changeset ids, and other references that are in use in Jet files.
    /// It is used during Jet cleaning to remove unused references from Jet files and free up space.
    /// </summary>
    public class ReferencedObjectsCache
    {
        /// <summary>
        /// Declares the id as referenced.
        /// </summary>
        /// <param name="id">A Jet ID of any kind.</param>
        public void AddReferencedId(long id)
        {
            // Every kind of id shares this one set, so ids from different tables must not collide
            // within a repository.
            mReferencedIds.Add(id);
        }

        /// <summary>
        /// Returns true if the id is referenced by the Jet files.
        /// </summary>
        /// <param name="id">A Jet ID of any kind.</param>
        public bool IsIdReferenced(long id)
        {
            return mReferencedIds.Contains(id);
        }

        /// <summary>
        /// Declares the changeset id as referenced.
        /// </summary>
        /// <param name="csetId">A Jet Changeset ID.</param>
        public void AddReferencedCsetId(long csetId)
        {
            mReferencedChangesetIds.Add(csetId);
        }

        /// <summary>
        /// Returns true if the changeset id is referenced by the Jet files.
        /// </summary>
        /// <param name="csetId">A Jet Changeset ID.</param>
        public bool IsChangesetIdReferenced(long csetId)
        {
            return mReferencedChangesetIds.Contains(csetId);
        }

        /// <summary>
        /// Declares the item id (directory id) as referenced by the Jet files.
        /// </summary>
        public void AddReferencedItemId(long itemId)
        {
            mReferencedItemIds.Add(itemId);
        }

        /// <summary>
        /// Returns true if the item id (directory id) is referenced by the Jet files.
        /// </summary>
        public bool IsItemIdReferenced(long itemId)
        {
            return mReferencedItemIds.Contains(itemId);
        }

        /// <summary>
        /// Declares the id of an ACL as referenced by the Jet files.
        /// </summary>
        public void AddReferencedAclId(long aclId)
        {
            mReferencedAclIds.Add(aclId);
        }

        /// <summary>
        /// Returns true if the id of an ACL is referenced by the Jet files.
        /// </summary>
        public bool IsAclIdReferenced(long aclId)
        {
            return mReferencedAclIds.Contains(aclId);
        }

        HashSet<long> mReferencedIds = new HashSet<long>();
        HashSet<long> mReferencedChangesetIds = new HashSet<long>();
        HashSet<long> mReferencedItemIds = new HashSet<long>();
        HashSet<long> mReferencedAclIds = new HashSet<long>();
    }
}

/*
 * A serializable struct that holds an object's id, Guid, ACL and SEID ids, and its reference and
 * existence flags.
 */
using System;

namespace Codice.CM.Server.Serialization.Replication
{
    [Serializable]
    public struct ReplicatedObjectInfoPusher
    {
        public long ObjectId;
        public Guid GUID;
        public long aclId;
        public long seidId;
        public bool bIsReference;
        public bool bExists;
        /// <summary>
        /// Marked NonSerialized, so a deserialized copy holds the default false here.
        /// </summary>
        [NonSerialized]
        public bool bExistsReference;
    }
}

/*
 * Serializable data holders for replication metadata. The abstract base holds one list per section
 * that PackageReader reads; ReplicationMetadataPackage adds revisions and their children, and
 * WritableReplicationMetadataPackage adds TreeNodes instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Server.Serialization.Replication
{
    [Serializable]
    public abstract class BaseReplicationMetadataPackage
    {
        public List<ReplicatedObjectInfoPusher> ReplicatedObjects;
        public IList Branches;
        public IList LinkReals;
        public IList Links;
        public IList Items;
        public IList Labels;
        public IList Changesets;
        public IList Attributes;
        public IList AttributeReals;
        public IList MoveReals;
        public IList Reviews;
        public IList ReviewComments;
        public IList RevisionMerges;
        public IList SEIDs;
        public IList ACLs;
    }

    [Serializable]
    public class ReplicationMetadataPackage : BaseReplicationMetadataPackage
    {
        /// <summary>
        /// Read-only to public callers; only code in this assembly sets the backing fields.
        /// </summary>
        public IList Revs { get { return mRevs; } }
        public IList Children { get { return mChildren; } }

        /// <summary>
        /// Internal so that PackageReader can assign mRevs and pass mChildren as an out argument.
        /// </summary>
        internal IList mRevs;
        internal IList mChildren;
    }

    [Serializable]
    public class WritableReplicationMetadataPackage : BaseReplicationMetadataPackage
    {
        public IList TreeNodes;
    }
}

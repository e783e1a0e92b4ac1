using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    /// <summary>
    /// Holds a list of all cloned objects. Each cloned object contains a ReplicatedObjectInfo.
    /// This ReplicatedObjectInfo carries the all necessary info to recreate this object on the receiver side.
    /// This class also checks objects' GUID integrity. Since an object could be cloned as a reference (without a GUID set) it checks weather
    /// all reference objects have their GUID set.
    /// </summary>
    internal class ReplicatedObjects
    {
        /// <summary>
        /// Keyed by object id. The first object added under an id wins, and later duplicates are
        /// ignored.
        /// </summary>
        internal Dictionary<long, ReplicatedObjectInfoPusher> mReplicatedObjects = new Dictionary<long, ReplicatedObjectInfoPusher>();
        /// <summary>
        /// Ids of objects added with an empty GUID. Each one must be resolved through
        /// RegisterReplicatedObjectIfNeeded before CheckGuidsIntegrity runs. Values are unused, so
        /// the dictionary acts as a set.
        /// </summary>
        Dictionary<long, object> mGuidsToResolve = new Dictionary<long, object>();
        /// <summary>
        /// Acts as a set of the distinct ACL ids seen; an aclId of -1 means the object has no ACL.
        /// </summary>
        Dictionary<long, object> mAclIds = new Dictionary<long, object>();

        internal List<ReplicatedObjectInfoPusher> Objects
        {
            get { return new List<ReplicatedObjectInfoPusher>(mReplicatedObjects.Values); }
        }

        internal List<long> AclIds
        {
            get { return new List<long>(mAclIds.Keys); }
        }

        /// <summary>
        /// Adds a ReplicatedObjectInfo into the mReplicatedObjects dictionary.
        /// </summary>
        /// <param name="replicated">ReplicatedObjectInfo to be added.</param>
        internal void Add(ReplicatedObjectInfoPusher replicated)
        {
            // A duplicate id returns here before the GUID check, so a second copy cannot add an
            // entry to the resolve set.
            if (mReplicatedObjects.ContainsKey(replicated.ObjectId))
                return;

            mReplicatedObjects.Add(replicated.ObjectId, replicated);
            if (replicated.GUID == Guid.Empty)
                mGuidsToResolve.Add(replicated.ObjectId, null);

            if (replicated.aclId == -1)
                return;
            mAclIds[replicated.aclId] = null;
        }

        /// <summary>
        /// Checks GUID integrity. It tries to find an object without its GUID and check at the same time that
        /// there is not two replicated object with the same GUID.
        /// Since GUID can be empty for replicated objects (set as a reference).
        /// </summary>
        internal void CheckGuidsIntegrity()
        {
            // one should be enough to know something went wrong
            if (mGuidsToResolve.Count != 0)
            {
                // Only the first unresolved id is reported. Dictionary order is not guaranteed, so
                // which id appears can vary.
                string message = string.Format(
                    "Replica couldn't resolve a GUID for the object objid:{0} and will be stopped. ",
                    new System.Collections.Generic.List<long>(mGuidsToResolve.Keys)[0]);
                mLog.Fatal(message);
                throw new Exception(message);
            }

            // An object whose GUID is still empty never reaches this loop, because the unresolved
            // check above throws first.
            Dictionary<Guid, ReplicatedObjectInfoPusher> guids = new Dictionary<Guid, ReplicatedObjectInfoPusher>();
            foreach (ReplicatedObjectInfoPusher obj in mReplicatedObjects.Values)
            {
                if (guids.ContainsKey(obj.GUID))
                {
                    string message = string.Format(
                        "Replica has found a duplicated GUID and will be stopped. ObjId {0} and ObjId {1} have the same GUID {2}. Aborting",
                        obj.ObjectId, guids[obj.GUID].ObjectId, obj.GUID);
                    mLog.Fatal(message);
                    throw new Exception(message);
                }
                guids.Add(obj.GUID, obj);
            }
        }

        /// <summary>
        /// Registers a replicated object as a reference as the server side was the one who ask for it.
        /// GUID is the local GUID of the object, not refers to the foreign id. This objects are to be linked by other methods. So they exist
        /// but remains to be linked.
        /// </summary>
        /// <param name="repId">Replication Id.</param>
        /// <param name="id">Id to referenced this object.</param>
        /// <param name="guid">GUID of the referenced object.</param>
        internal void RegisterReplicatedObjectIfNeeded(RepId repId, long id, Guid guid)
        {
            // Three cases: already known with a GUID, so nothing happens; known without one, so it
            // takes the given GUID; unknown, so a reference entry is created.
            if (mReplicatedObjects.ContainsKey(id) && !mGuidsToResolve.ContainsKey(id))
                return;

            if (mGuidsToResolve.ContainsKey(id))
            {
                SetGuidForReplicatedObject(id, guid);
                return;
            }

            ReplicatedObjectInfoPusher replicatedRef = new ReplicatedObjectInfoPusher();
            replicatedRef.ObjectId = id;
            replicatedRef.GUID = guid;
            // A reference carries no SEID or ACL, so it never adds an ACL id.
            replicatedRef.seidId = -1;
            replicatedRef.aclId = -1;
            replicatedRef.bIsReference = true;

            mReplicatedObjects.Add(replicatedRef.ObjectId, replicatedRef);
        }

        /// <summary>
        /// Sets the GUID for a replicated objects that was cloned as if it where a reference.
        /// </summary>
        /// <param name="id">The replicated object id</param>
        /// <param name="guid">GUID of the object that was used as a reference.</param>
        void SetGuidForReplicatedObject(long id, Guid guid)
        {
            // The info is written back into the dictionary after the change, which keeps this
            // correct whether ReplicatedObjectInfoPusher is a class or a struct.
            ReplicatedObjectInfoPusher info = mReplicatedObjects[id];
            info.GUID = guid;
            mReplicatedObjects[id] = info;
            mGuidsToResolve.Remove(id);
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

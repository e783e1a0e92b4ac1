/*
 * Maps source object ids from a replication package to ReplicatedObjectInfoPusher entries and
 * resolves each one to a destination object id. ReconcileObjectIds looks up every GUID in the
 * destination in one query and marks each entry as existing, deleted or new. New entries get an id
 * on demand through CalculateObjectId or GetDstObjectId, which reserve the next repository id and
 * store it back. An unknown id yields the null entry from PusherObjectOperator.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal class ObjectTranslator
    {
        /// <summary>
        /// count only sets the dictionary's initial capacity.
        /// </summary>
        internal ObjectTranslator(RepId repId, int count)
        {
            mRepId = repId;
            mSrcObjIds = new Dictionary<long, ReplicatedObjectInfoPusher>(count);
        }

        internal void Add(long key, ReplicatedObjectInfoPusher value)
        {
            mSrcObjIds[key] = value;
        }

        internal ChangesetTranslator ReconcileObjectIds()
        {
            int startTimeMs = Environment.TickCount;
            List<Guid> objGuids = new List<Guid>();

            foreach (ReplicatedObjectInfoPusher oi in mSrcObjIds.Values)
            {
                objGuids.Add(oi.GUID);
            }

            Dictionary<Guid, long> dataStoreGuidToIdMap =
                DataQueryFactory.Get().GetGuidTable(mRepId, objGuids);

            mLog.InfoFormat(
                "Time building guid translation table {0} ms. {1} objects",
                Environment.TickCount - startTimeMs, mSrcObjIds.Count);

            // Iterating over all objects, because we may have removed some entries
            // from the original dictionary. But we shouldn't translate the ChangeSetInfo
            // for removed objects.
            List<long> srcObjIds = new List<long>(mSrcObjIds.Keys);
            foreach (long srcObjid in srcObjIds)
            {
                ReplicatedObjectInfoPusher oi = mSrcObjIds[srcObjid];
                // On a miss, TryGetValue writes 0 into ObjectId, so -1 is set explicitly as the
                // marker for an id not yet assigned.
                if (!dataStoreGuidToIdMap.TryGetValue(oi.GUID, out oi.ObjectId))
                {
                    oi.ObjectId = -1;
                }
                else
                {
                    // Example: a GUID mapped to -42 gives ObjectId 42 with bExistsReference set,
                    // while bExists stays unset.
                    if (oi.ObjectId < 0)
                    {
                        // The object exists, but it is deleted. We "fake" its existence, so
                        // when assembling the serialized objects it doesn't get serialized.
                        oi.ObjectId = -oi.ObjectId;
                        oi.bExistsReference = true;
                    }
                    else
                    {
                        oi.bExists = true;
                    }
                }

                mSrcObjIds[srcObjid] = oi;
            }

            return new ChangesetTranslator(mRepId);
        }

        /// <summary>
        /// Reserves a destination id only for an entry that neither exists nor is deleted in the
        /// destination and still holds -1. Calling it again leaves the id unchanged.
        /// </summary>
        internal void CalculateObjectId(long objId)
        {
            ReplicatedObjectInfoPusher oi = GetSrcObj(objId);
            if (PusherObjectOperator.IsNull(ref oi))
            {
                mLog.ErrorFormat("Won't give an objId to the object {0} because it is null", objId);
                return;
            }

            if (oi.bExists)
                return;

            if (oi.bExistsReference) // deleted
                return;

            if (oi.ObjectId == -1)
            {
                oi.ObjectId = DataQueryFactory.Get().GetNextRepositoryObjectIdForBulkOperation(mRepId);
                mSrcObjIds[objId] = oi;
            }
        }

        internal ReplicatedObjectInfoPusher GetSrcObj(long objId)
        {
            if (mSrcObjIds.ContainsKey(objId))
                return mSrcObjIds[objId];

            return PusherObjectOperator.GetNullReplicatedObjectInfoPusher();
        }

        /// <summary>
        /// Stores the reserved id back under srcObjId, so later calls and GetSrcObj return the same
        /// id instead of reserving another.
        /// </summary>
        internal long GetDstObjectId(long srcObjId, ReplicatedObjectInfoPusher replObj)
        {
            if (replObj.ObjectId != -1)
                return replObj.ObjectId;

            long nextId = DataQueryFactory.Get().
                GetNextRepositoryObjectIdForBulkOperation(mRepId);

            replObj.ObjectId = nextId;
            mSrcObjIds[srcObjId] = replObj;

            return nextId;
        }

        RepId mRepId;
        Dictionary<long, ReplicatedObjectInfoPusher> mSrcObjIds;
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

/*
 * Caches the mappings that translate changesets from a replication source to their counterparts in
 * the destination repository. Source changesets are indexed by changeset id and by object id, and
 * separate maps link source object ids to GUIDs or to destination parent ids, source changeset ids
 * to destination ids, and GUIDs to destination ids. Every lookup returns -1, false or Guid.Empty
 * when the key is unknown rather than throwing. Only the GUID lookup falls back to querying the
 * destination repository. Entries must be cached or mapped before the matching getters can resolve
 * them.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    internal class ChangesetTranslator
    {
        /// <summary>
        /// The repository id is used only for the destination queries made by
        /// GetDestinationChangeset.
        /// </summary>
        internal ChangesetTranslator(Codice.CM.Common.RepId repId)
        {
            mRepId = repId;
        }

        internal bool IsDestinationChangesetIdCached(Guid csGuid)
        {
            return mDstCsetIdByGuid.ContainsKey(csGuid);
        }

        /// <summary>
        /// Checks the GUID cache first and then queries the destination; only hits are cached, so a
        /// GUID that is not found is queried again on every call.
        /// </summary>
        internal long GetDestinationChangesetIdFromGuid(Guid csGuid)
        {
            long dstCsetId;
            if (mDstCsetIdByGuid.TryGetValue(csGuid, out dstCsetId))
                return dstCsetId;

            ChangesetInfo csetInfo = GetDestinationChangeset(csGuid);

            if (csetInfo == null)
                return -1;

            mDstCsetIdByGuid[csGuid] = csetInfo.ChangesetId;

            return csetInfo.ChangesetId;
        }

        internal bool IsSourceChangesetObjId(long srcObjId)
        {
            return mSrcChangesetObjid.ContainsKey(srcObjId);
        }

        /// <summary>
        /// Returns false both for an unknown object id and for a cached changeset whose bIsComplete
        /// flag is not set.
        /// </summary>
        internal bool IsSourceChangesetObjIdComplete(long srcObjId)
        {
            ChangesetInfo csetInfo;
            if (!mSrcChangesetObjid.TryGetValue(srcObjId, out csetInfo))
                return false;

            return csetInfo.bIsComplete;
        }

        /// <summary>
        /// Resolves in two steps: object id to the cached ChangesetInfo, then its ChangesetId
        /// through the map filled by MapSourceCsetIdToDestination; a miss in either step gives -1.
        /// </summary>
        internal long GetDestinationChangesetIdFromSourceObjectId(long srcObjId)
        {
            ChangesetInfo csetInfo;
            if (!mSrcChangesetObjid.TryGetValue(srcObjId, out csetInfo))
                return -1;

            return GetDestinationCsetIdFromSourceCsetId(csetInfo.ChangesetId);
        }

        internal void CacheSourceChangeset(Codice.CM.Common.ChangesetInfo csInfo)
        {
            // Dictionary.Add throws ArgumentException if the same changeset id is cached twice,
            // while the object-id map below simply overwrites.
            mSrcChangesets.Add(csInfo.ChangesetId, csInfo);
            mSrcChangesetObjid[csInfo.Id] = csInfo;
        }

        internal void CacheSourceReference(long srcObjId, Guid guid)
        {
            mObjSrcReferenceGuid[srcObjId] = guid;
        }

        internal void CacheDstParentId(long srcParentObjId, long dstParentCsetId)
        {
            mParentCsetId[srcParentObjId] = dstParentCsetId;
        }

        internal void CacheDstCsetId(Guid csetGuid, long dstCsetId)
        {
            mDstCsetIdByGuid[csetGuid] = dstCsetId;
        }

        internal long GetDestinationParentIdFromSourceObjectId(long srcParentObjId)
        {
            long dstParentCsetId;
            if (mParentCsetId.TryGetValue(srcParentObjId, out dstParentCsetId))
                return dstParentCsetId;

            return -1;
        }

        /// <summary>
        /// The child's ParentId is used as the parent's source object id, so this only resolves
        /// after CacheDstParentId was called for that parent.
        /// </summary>
        internal long GetDestinationParentIdFromSourceChildChangesetId(long srcChildCsetId)
        {
            ChangesetInfo childCsetInfo;
            if (!mSrcChangesets.TryGetValue(srcChildCsetId, out childCsetInfo))
                return -1;

            return GetDestinationParentIdFromSourceObjectId(childCsetInfo.ParentId);
        }

        internal void MapSourceCsetIdToDestination(long srcCsetId, long dstCsetId)
        {
            mSrcDstCsetMap[srcCsetId] = dstCsetId;
        }

        internal long GetDestinationCsetIdFromSourceCsetId(long srcCsetId)
        {
            long dstCsetId;
            if (mSrcDstCsetMap.TryGetValue(srcCsetId, out dstCsetId))
                return dstCsetId;

            return -1;
        }

        /// <summary>
        /// Cached changesets are checked before cached references, so a changeset's own GUID wins
        /// if an object id appears in both maps.
        /// </summary>
        internal Guid GetGuidFromSourceObjectId(long srcObjId)
        {
            Guid csetGuid;
            ChangesetInfo csetInfo;
            if (mSrcChangesetObjid.TryGetValue(srcObjId, out csetInfo))
                return csetInfo.GUID;

            if (mObjSrcReferenceGuid.TryGetValue(srcObjId, out csetGuid))
                return csetGuid;

            return Guid.Empty;
        }

        internal long GetSourceObjectIdChangesetId(long srcCsetId)
        {
            ChangesetInfo csetInfo;
            if (mSrcChangesets.TryGetValue(srcCsetId, out csetInfo))
                return csetInfo.Id;

            return -1;
        }

        /// <summary>
        /// Two queries: GUID to object id, where a negative id means not found, then object id to
        /// changeset; either miss gives null.
        /// </summary>
        ChangesetInfo GetDestinationChangeset(Guid csGuid)
        {
            long objId = Codice.CM.Data.DataQueryFactory.Get().GetObjectIdFromGuid(mRepId, csGuid, ObjectType.ChangeSet);

            if (objId < 0)
                return null;

            ChangesetInfo info = Codice.CM.Data.DataQueryFactory.Get().FindChangesetByObjectId(
                mRepId,
                objId);

            if (info == null)
                return null;

            return info;
        }

        Codice.CM.Common.RepId mRepId;

        /// <summary>
        /// Source changesets keyed by changeset id.
        /// </summary>
        Dictionary<long, ChangesetInfo> mSrcChangesets = new Dictionary<long, ChangesetInfo>();
        /// <summary>
        /// Destination parent changeset id keyed by source parent object id.
        /// </summary>
        Dictionary<long, long> mParentCsetId = new Dictionary<long, long>();

        /// <summary>
        /// The same source changesets as mSrcChangesets, keyed by object id.
        /// </summary>
        Dictionary<long, ChangesetInfo> mSrcChangesetObjid = new Dictionary<long, ChangesetInfo>();

        Dictionary<long, long> mSrcDstCsetMap = new Dictionary<long, long>();

        /// <summary>
        /// GUIDs of referenced source objects that are not cached as changesets.
        /// </summary>
        Dictionary<long, Guid> mObjSrcReferenceGuid = new Dictionary<long, Guid>();
        Dictionary<Guid, long> mDstCsetIdByGuid = new Dictionary<Guid, long>();
    }
}

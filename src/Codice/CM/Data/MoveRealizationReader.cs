/*
 * Turns move realization rows into ReplicatedMoveRealization entries. Each entry carries the moved
 * item plus the source and destination directory revisions and paths. When a dictionary of
 * replicated objects is supplied, a move is kept only if its source directory revision id is one
 * of the dictionary's keys; otherwise Read returns null. A null dictionary keeps every move.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal class MoveRealizationReader
    {
        internal MoveRealizationReader(
            Dictionary<long, Server.Serialization.Replication.ReplicatedObjectInfoPusher> replicatedObjects)
        {
            mReplicatedObjects = replicatedObjects;
        }

        internal ReplicatedMoveRealization Read(RepId repId, CmDataReader cmreader)
        {
            // build internal moverealization info
            MoveRealization mr = (MoveRealization)
                ObjectManager.GetMoveRealization(repId, cmreader);

            // Only the source directory revision is looked up in the dictionary; the destination
            // revision plays no part in the filter.
            if (mReplicatedObjects != null
                && !mReplicatedObjects.ContainsKey(mr.FIdSourceDirectoryRevision))
                return null;

            ReplicatedMoveRealization info = new ReplicatedMoveRealization();
            info.RepId = repId;
            info.Id = mr.ObjId;
            info.ItemId = mr.FIdItem;
            info.SrcDirRevId = mr.FIdSourceDirectoryRevision;
            info.SrcCMPath = mr.SourceCMPath;
            info.DstDirRevId = mr.FIdDestinationDirectoryRevision;
            info.DstCMPath = mr.DestinationCMPath;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }

        Dictionary<long, Server.Serialization.Replication.ReplicatedObjectInfoPusher> mReplicatedObjects;
    }
}

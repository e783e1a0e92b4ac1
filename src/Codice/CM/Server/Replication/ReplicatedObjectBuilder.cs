/*
 * Turns replication query results into ReplicatedObjectInfoPusher records, one at a time or by
 * appending a whole list to a ReplicatedObjects collection.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Replication.Clone;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class ReplicatedObjectBuilder
    {
        internal static void StoreReplicatedObjects<T>(
            List<T> repObjects,
            ReplicatedObjects replicatedObjects)
            where T : RepObjectInfo
        {
            // Records are added in list order, and an empty list adds nothing.
            foreach (T repObj in repObjects)
            {
                replicatedObjects.Add(BuildReplicatedObjectInfo(repObj));
            }
        }

        internal static ReplicatedObjectInfoPusher BuildReplicatedObjectInfo(RepObjectInfo objInfo)
        {
            // Copies the id, GUID, ACL id and owner id, and always sets bIsReference to false.
            return new ReplicatedObjectInfoPusher
            {
                ObjectId = objInfo.Id,
                GUID = objInfo.GUID,
                aclId = objInfo.FIdAcl,
                seidId = objInfo.FIdOwner,
                bIsReference = false
            };
        }
    }
}

/*
 * Writes one ReplicatedChangesetInfo in three parts: the changeset fields produced by
 * SerializedObjectManager, then the parent GUID, then a table of the owner identities collected
 * while writing. Deserialize reads them back into a new ReplicatedChangesetInfo. Each call builds
 * its own cache, so every changeset in a stream carries its own owner table.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicatedChangesetInfoSerializer
    {
        public static void Serialize(PlasticBinaryWriter writer, ReplicatedChangesetInfo replCsetInfo)
        {
            // The manager fills this cache while writing the changeset, and SerializeSEIDHashtable
            // emits it last.
            Hashtable objectsCache = new Hashtable();
            SerializedObjectManager manager = new SerializedObjectManager(objectsCache, true, true);

            manager.SerializeChangesetInfo(replCsetInfo, writer);

            // A null changeset ends after the manager's output, with no GUID and no table.
            // Deserialize mirrors this by returning null when no ChangesetInfo comes back, reading
            // nothing further.
            if (replCsetInfo == null)
                return;

            SerializedObjectManager.SerializeGUID(replCsetInfo.ParentGUID, writer);

            SerializationHelper helper = new SerializationHelper();
            helper.SerializeSEIDHashtable(objectsCache, writer);
        }

        public static ReplicatedChangesetInfo Deserialize(PlasticBinaryReader reader)
        {
            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);
            ChangesetInfo changesetInfo = manager.DeserializeChangesetInfo(reader) as ChangesetInfo;

            if (changesetInfo == null)
                return null;

            ReplicatedChangesetInfo result = new ReplicatedChangesetInfo();

            result.Comment = changesetInfo.Comment;
            result.Id = changesetInfo.Id;
            result.Owner = changesetInfo.Owner;
            result.RepId = changesetInfo.RepId;
            result.UtcTimeStamp = changesetInfo.UtcTimeStamp;
            result.GUID = changesetInfo.GUID;
            result.ChangesetId = changesetInfo.ChangesetId;
            result.BranchId = changesetInfo.BranchId;
            result.RootRevId = changesetInfo.RootRevId;
            result.ParentId = changesetInfo.ParentId;
            result.bIsComplete = changesetInfo.bIsComplete;
            result.ParentGUID = SerializedObjectManager.DeserializeGUID(reader);

            SerializationHelper helper = new SerializationHelper();
            SEID[] seids = helper.DeserializeSEIDArray(reader);

            // The owner read with the changeset fields is only a key until it is resolved here
            // against the table that follows the GUID.
            result.Owner = helper.ResolveSEIDField(result.Owner, seids);

            return result;
        }
    }
}

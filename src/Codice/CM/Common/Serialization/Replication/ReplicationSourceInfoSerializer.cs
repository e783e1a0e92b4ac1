/*
 * Writes and reads the replication operation header: repository id, package flag, then the
 * source's GUID, server name and repository name. Each Deserialize method reads fields in exactly
 * the order its Serialize counterpart writes them. BasePackageReader reads this block right after
 * the package version string.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;


namespace Codice.CM.Common.Serialization.Replication
{
    public class ReplicationSourceInfoSerializer
    {
        public static void SerializeReplicationInfo(
            PlasticBinaryWriter writer,
            ReplicationOperationInfo replOpInfo)
        {
            SerializedObjectManager.SerializeRepId(replOpInfo.RepId, writer);
            writer.WriteBool(replOpInfo.bPackage);
            SerializeReplicationSourceInfo(writer, replOpInfo.Source);
        }

        public static ReplicationOperationInfo DeserializeReplicationInfo(
            PlasticBinaryReader reader)
        {
            ReplicationOperationInfo result = new ReplicationOperationInfo();
            result.RepId = SerializedObjectManager.DeserializeRepId(reader);
            result.bPackage = reader.ReadBoolean();
            result.Source = DeserializeReplicationSourceInfo(reader);
            return result;
        }

        public static void SerializeReplicationSourceInfo(
           PlasticBinaryWriter writer,
           ReplicationSourceInfo replSourceInfo)
        {
            SerializedObjectManager.SerializeGUID(replSourceInfo.GUID, writer);
            // A null Server or RepositoryName is written as an empty string, so it reads back as
            // empty rather than null.
            writer.WriteString(
                replSourceInfo.Server == null ? string.Empty : replSourceInfo.Server);
            writer.WriteString(
                replSourceInfo.RepositoryName == null ? string.Empty : replSourceInfo.RepositoryName);
        }

        public static ReplicationSourceInfo DeserializeReplicationSourceInfo(
            PlasticBinaryReader reader)
        {
            // The GUID is read through SerializedObjectManager, mirroring SerializeGUID above.
            ReplicationSourceInfo result = new ReplicationSourceInfo();
            result.GUID = SerializedObjectManager.DeserializeGUID(reader);
            result.Server = reader.ReadString();
            result.RepositoryName = reader.ReadString();
            return result;
        }
    }
}

/*
 * Carries an unlock request. After the version byte it sends the repository id, a lock server name
 * and the array of lock items, and the array is written and read by the shared lock serializer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UnlockItemsMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1 and is read back with the version-one helper, unlike messages that are left
        /// at the byte default of 0.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;
        public string LockServer;
        public LockRepItem[] LockItems;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(LockServer);
            ItemHandlerMessagesSerialization.Lock.SerializeLockRepItemArray(LockItems, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockServer = reader.ReadString();
            LockItems = ItemHandlerMessagesSerialization.Lock.DeserializeLockRepItemArray(reader);
        }
    }
}

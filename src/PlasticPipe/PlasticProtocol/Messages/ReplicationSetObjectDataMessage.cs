/*
 * Sends a GUID, a repository id, a data packet and, from version 1, a CheckDataExists flag.
 * Serialize always writes the flag; Deserialize reads it only for version 1. For version 0 it
 * derives the flag from the call context: true by default, false when the context has an
 * organization and a machine name starting with "Server:".
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSetObjectDataMessage : INetworkMessage
    {
        public byte Version = 1;

        public Guid Guid;
        public RepId RepId;
        public DataPacket Data;
        public bool CheckDataExists;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Writes the packet size as a 32-bit value, then that many bytes from the start of the
            // buffer.
            writer.WriteInt32((int)Data.GetSize());
            writer.WriteBytes(Data.GetBuffer(), 0, (int)Data.GetSize());
            writer.WriteBool(CheckDataExists);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Data = new DataPacket();
            // The packet reads its own contents, so the bytes written by Serialize must match its
            // format.
            Data.InitFromReader(reader);

            if (Version == 1)
            {
                CheckDataExists = reader.ReadBoolean();
                return;
            }

            // The version 0 default. The lines below may clear it.
            CheckDataExists = true;

            if (!CmCallContext.Current.IsInitializedWithOrganization())
                return;

            if (CmCallContext.Current.GetMachineName().StartsWith("Server:"))
                CheckDataExists = false;
        }
    }
}

/*
 * Sends a GUID and, from version 1, the source of the request as a 16-bit value. Serialize always
 * writes the source. Deserialize reads the source only for version 1; for version 0 it infers the
 * source from the current call context.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetStatusMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, so outgoing messages include the source field.
        /// </summary>
        public byte Version = 1;

        public Guid Guid;
        public ReplicationStatus.RequestSource Source;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt16((short)Source);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);

            if (Version == 1)
            {
                Source = (ReplicationStatus.RequestSource)reader.ReadInt16();
                return;
            }

            // A version 0 message has no source on the wire. It defaults to Client and becomes
            // Server only when the context has an organization and a machine name starting with
            // "Server:".
            Source = ReplicationStatus.RequestSource.Client;

            if (CmCallContext.Current.IsInitializedWithOrganization() &&
                CmCallContext.Current.GetMachineName().StartsWith("Server:"))
                Source = ReplicationStatus.RequestSource.Server;
        }
    }
}

/*
 * Asks for a changeset tree with cloaking applied, for a revision given by a revision spec. The
 * version byte is followed by the repository id, the revision spec, the path, the one-byte tree
 * options, the cloaked rule list, the mount path and the one-byte cloaked options. Deserialize
 * reads the same sequence, so the order of these eight steps is the wire contract.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetCloakedTreeForRevisionByRevSpecMessage : INetworkMessage
    {
        /// <summary>
        /// Starts at 1, unlike messages that leave the byte default of 0, and is paired with the
        /// version-one helper in Deserialize.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;
        public RevSpec RevSpec;
        public string CmPath;
        public TreeOptions TreeOptions;
        public List<string> CloakedRules;
        public string MountPath;
        public CloakedOptions CloakedOptions;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ItemHandlerMessagesSerialization.SerializeRevSpec(RevSpec, writer);
            writer.WriteString(CmPath);
            // Both option enums are sent as one byte each, so their values must fit in 0 to 255.
            writer.WriteByte((byte)TreeOptions);
            CloakedRulesSerializer.SerializeCloakedRules(CloakedRules, writer);
            writer.WriteString(MountPath);
            writer.WriteByte((byte)CloakedOptions);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevSpec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
            CloakedRules = CloakedRulesSerializer.DeserializeCloakedRules(reader);
            MountPath = reader.ReadString();
            CloakedOptions = (CloakedOptions)reader.ReadByte();
        }
    }
}

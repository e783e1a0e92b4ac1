/*
 * Sends a push request: source repository id, source branch info, destination repository info,
 * destination credentials, two flags, the translation mode as a byte, and the translation table.
 * Deserialize reads them back in exactly this order. The two booleans are adjacent and have no
 * tag, so swapping them on one side alone would silently swap their meaning.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartPushMessage : INetworkMessage
    {
        public byte Version;

        public RepId SrcRepId;
        public BranchInfo SrcBranchInfo;
        public RepositoryInfo DstRepInfo;
        public SerializedCredentials DstAuth;
        public bool FetchAcls;
        public bool CheckConflicts;
        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            // ObjectSerialization is named in full because this file imports no namespace that
            // contains it.
            PlasticPipe.PlasticProtocol.Messages.Serialization.
                ObjectSerialization.SerializeSingleBranchInfo(
                    this.SrcBranchInfo, writer);
            PlasticPipe.PlasticProtocol.Messages.Serialization.
                ObjectSerialization.SerializeRepositoryInfo(DstRepInfo, writer);
            // DstAuth must be non-null, since its own Serialize is called directly.
            DstAuth.Serialize(writer);
            writer.WriteBool(FetchAcls);
            writer.WriteBool(CheckConflicts);
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            this.SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            this.SrcBranchInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.
                ObjectSerialization.DeserializeSingleBranchInfo(reader);
            DstRepInfo = PlasticPipe.PlasticProtocol.Messages.Serialization.
                ObjectSerialization.DeserializeRepositoryInfo(reader);

            // Credentials are built from null and then filled in place from the stream.
            DstAuth = new SerializedCredentials(null);
            DstAuth.Deserialize(reader);

            // Read in the same order as written: FetchAcls, then CheckConflicts.
            this.FetchAcls = reader.ReadBoolean();
            this.CheckConflicts = reader.ReadBoolean();
            TranslationMode = (EnumReplicationSEIDTranslationMode)reader.ReadByte();
            TranslationTable = SerializedSecurityObjectManager.DeserializeSEIDTranslationTable(
                reader);
        }
    }
}

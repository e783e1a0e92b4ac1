/*
 * Sends a fetch request: source repository info, a source branch, destination repository id,
 * source credentials, fetch options, translation mode and translation table. Serialize and
 * Deserialize handle them in the same order. Only the options depend on the version, and the
 * private helpers choose their encoding. Version 1 sends the whole options value as one byte.
 * Version 0 sends only whether FetchAcls is set, as a boolean.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartFetchMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, so new messages keep every option flag.
        /// </summary>
        public byte Version = 1;

        public RepositoryInfo SrcRepInfo;
        public BranchInfo SrcBranchInfo;
        public RepId DstRepId;
        public SerializedCredentials SrcAuth;
        public FetchOptions Options;
        public EnumReplicationSEIDTranslationMode TranslationMode;
        public SEIDTranslationTable TranslationTable;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeRepositoryInfo(SrcRepInfo, writer);
            ObjectSerialization.SerializeSingleBranchInfo(SrcBranchInfo, writer);
            SerializedObjectManager.SerializeRepId(DstRepId, writer);
            SrcAuth.Serialize(writer);
            // Passes the message version so the options match the layout the reader expects.
            SerializeOptions(Options, Version, writer);
            writer.WriteByte((byte)TranslationMode);
            SerializedSecurityObjectManager.SerializeSEIDTranslationTable(
                TranslationTable, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            SrcRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            SrcBranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
            DstRepId = SerializedObjectManager.DeserializeRepId(reader);

            SrcAuth = new SerializedCredentials(null);
            SrcAuth.Deserialize(reader);

            Options = DeserializeOptions(reader, Version);
            TranslationMode = (EnumReplicationSEIDTranslationMode)reader.ReadByte();
            TranslationTable = SerializedSecurityObjectManager.DeserializeSEIDTranslationTable(
                reader);
        }

        static void SerializeOptions(FetchOptions options, byte version, PlasticBinaryWriter writer)
        {
            if (version == 1)
            {
                // The options are cast to a byte, so only flags in the low 8 bits survive.
                writer.WriteByte((byte)options);
                return;
            }

            // Version 0 has room for one flag. For example, FetchAcls combined with any other flag
            // writes true, and the other flags are lost.
            writer.WriteBool((options & FetchOptions.FetchAcls) == FetchOptions.FetchAcls);
        }

        static FetchOptions DeserializeOptions(PlasticBinaryReader reader, byte version)
        {
            if (version == 1)
                return (FetchOptions)reader.ReadByte();

            // A false value means no options. A true value restores FetchAcls alone, which matches
            // what the version 0 writer can express.
            if (!reader.ReadBoolean())
                return FetchOptions.None;

            return FetchOptions.FetchAcls;
        }
    }
}

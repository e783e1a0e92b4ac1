/*
 * Carries a lock-rule addition request over the wire. Serialize writes a version byte, the
 * repository id, the rule text and the dry-run flag, and Deserialize reads them back in that same
 * order. A new field must therefore go at the same position in both methods.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddLockRuleMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public string NewRule;
        public bool DryRun;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(NewRule);
            writer.WriteBool(DryRun);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            NewRule = reader.ReadString();
            DryRun = reader.ReadBoolean();
        }
    }
}

/*
 * Sends tube connection settings under version one: user name, password, server and port. A single
 * presence flag comes first. When the configuration is null only that false flag is written, and
 * Deserialize then returns leaving TubeConfiguration as it was.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class PlasticTubeConfigurationResponseMessage : INetworkMessage
    {
        public byte Version = 1;

        public PlasticTubeConfiguration TubeConfiguration;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (TubeConfiguration == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);

            writer.WriteString(TubeConfiguration.UserName);
            writer.WriteString(TubeConfiguration.Password);
            writer.WriteString(TubeConfiguration.Server);
            writer.WriteInt32(TubeConfiguration.Port);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            if (!reader.ReadBoolean())
                return;

            // The properties are then assigned from the stream in the order Serialize wrote them:
            // three strings, then the 32-bit port.
            TubeConfiguration = new PlasticTubeConfiguration(null, null, null);
            TubeConfiguration.UserName = reader.ReadString();
            TubeConfiguration.Password = reader.ReadString();
            TubeConfiguration.Server = reader.ReadString();
            TubeConfiguration.Port = reader.ReadInt32();
        }
    }
}

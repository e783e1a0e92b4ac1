/*
 * A network message writes itself to a binary writer and reads itself back from a binary reader.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface INetworkMessage
    {
        void Serialize(PlasticBinaryWriter writer);

        void Deserialize(PlasticBinaryReader reader);
    }
}

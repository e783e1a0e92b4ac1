/*
 * Reuses the tube configuration response layout unchanged under its own message type.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetTubeConfigurationMessage : PlasticTubeConfigurationResponseMessage
    {
    }
}

/*
 * Base for context-change messages: each reports its change kind and accepts a version byte.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICtxChangeMsg : INetworkMessage
    {
        ChangeInCallContext GetType();

        void SetVersion(byte version);
    }
}

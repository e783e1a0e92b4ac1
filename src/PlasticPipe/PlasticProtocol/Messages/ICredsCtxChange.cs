/*
 * A context-change message that carries new user credentials through a getter and a setter.
 */
using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICredsCtxChange : ICtxChangeMsg
    {
        Credentials GetUserCredentials();

        void SetUserCredentials(Credentials creds);
    }
}

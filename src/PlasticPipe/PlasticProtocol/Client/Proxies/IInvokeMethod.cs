/*
 * Sends one method call with its message to a server, fills the given response object, and keeps
 * totals of bytes sent and received.
 */
using System.Net.Sockets;

using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public interface IInvokeMethod
    {
        void Invoke(
            PlasticServer server,
            PlasticMethods method,
            INetworkMessage msg,
            INetworkMessage response);

        ulong GetSentBytes();

        ulong GetRecvBytes();
    }
}

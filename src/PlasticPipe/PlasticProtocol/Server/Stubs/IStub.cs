/*
 * Server-side handlers: Handles says whether a stub serves a method, ProcessMessage reads the
 * request and returns a reply message, and Notify signals that reading has finished.
 */
using System.Net.Sockets;

using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    public interface IStub
    {
        bool Handles(PlasticMethods method);

        INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished);
    }

    public interface IStubReadFinished
    {
        void Notify();
    }
}

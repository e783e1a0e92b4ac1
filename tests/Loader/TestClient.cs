using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.CM.Common;

using PlasticPipe;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Client.Proxies;
using PlasticPipe.PlasticProtocol.Messages;

namespace Tests.Loader
{
    /// <summary>
    /// A client proxy to a handler of a server on 127.0.0.1, and free ports for the servers.
    /// </summary>
    internal static class TestClient
    {
        internal static object CreateProxy(string handler, int port)
        {
            PlasticServer server = new BuildPlasticServer().FromString("plastic://127.0.0.1:" + port);

            // The null third argument is the buffer pool that ProtocolTests passes to turn on LZ4,
            // so these proxies send uncompressed.
            ClientTransport transport = ClientTransport.Create(
                new SslSupportedByServer(),
                new CallContextMsgSupportByServer(),
                null,
                new DnsResolveNameToIp(),
                5000,
                null);

            return ProxyCreator.Create(handler, server, new InvokeWithCallContextCreds(transport));
        }

        internal static int GetFreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped before
            // returning so the server can bind the port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void WaitUntilListening(int port)
        {
            // Up to 600 tries 100 ms apart, about 60 s, before the TimeoutException; the first
            // accepted connection is closed right away and the method returns.
            for (int i = 0; i < 600; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("Nothing listens on port " + port);
        }

        /// <summary>
        /// Sends each call with the credentials of the current call context.
        /// </summary>
        class InvokeWithCallContextCreds : IInvokeMethod
        {
            internal InvokeWithCallContextCreds(ClientTransport transport)
            {
                mTransport = transport;
            }

            void IInvokeMethod.Invoke(
                PlasticServer server, PlasticMethods method,
                INetworkMessage msg, INetworkMessage response)
            {
                // The credentials are read from the current call context at each call, not kept
                // from construction.
                mTransport.InvokeMethod(
                    server, method, CmCallContext.Current.GetCredentials(), msg, response);
            }

            /// <summary>
            /// The byte counters are not tracked and always report 0.
            /// </summary>
            ulong IInvokeMethod.GetSentBytes() { return 0; }

            ulong IInvokeMethod.GetRecvBytes() { return 0; }

            readonly ClientTransport mTransport;
        }
    }
}

/*
 * Remembers, per server URL, whether SSL is supported, for the client transport. Lookups and
 * updates hold the same lock, and a server with no recorded entry reads as Unknown.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Client
{
    public  class SslSupportedByServer : ClientTransport.ISslSupportByServer
    {
        ClientTransport.SslSupportedByServer ClientTransport.ISslSupportByServer.Get(PlasticServer server)
        {
            lock (mLock)
            {
                ClientTransport.SslSupportedByServer support;
                // The key is FullFormedUrl, so two PlasticServer objects with the same full URL
                // share one entry.
                if (mSupport.TryGetValue(server.FullFormedUrl, out support))
                    return support;

                return ClientTransport.SslSupportedByServer.Unknown;
            }
        }

        void ClientTransport.ISslSupportByServer.Set(PlasticServer server, ClientTransport.SslSupportedByServer support)
        {
            lock (mLock)
            {
                // Set overwrites any earlier value for the same URL.
                mSupport[server.FullFormedUrl] = support;
            }
        }

        Dictionary<string, ClientTransport.SslSupportedByServer> mSupport =
            new Dictionary<string, ClientTransport.SslSupportedByServer>();

        object mLock = new object();
    }
}

/*
 * Wraps an open stream in a client SSL stream aimed at the server's host. A certificate error
 * passes through unchanged, an IOException is logged and wrapped in StartSslException carrying the
 * server, and any other exception propagates as it is.
 */
using System;
using System.IO;
using System.Net.Sockets;

using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Client
{
    public static class StartSsl
    {
        public class StartSslException : Exception
        {
            public PlasticServer Server;
            /// <summary>
            /// The message is built from the server's original URL and the inner message, and the
            /// inner exception is kept as the cause.
            /// </summary>
            public StartSslException(PlasticServer server, Exception e)
                : base("SSL negotiation with server " + server.OriginalUrl + " failed. " + e.Message, e)
            {
                Server = server;
            }
        }

        internal static Stream Start(
            PlasticServer server,
            Stream st)
        {
            try
            {
                return PlasticPipe.Client.ConnectClientSsl.Connect(st, server.Host, true);
            }
            catch (CmServerCertificateException)
            {
                throw;
            }
            catch (IOException e)
            {
                mLog.ErrorFormat("Error happened trying to SSL to {0}. {1}",
                    server.OriginalUrl, e.Message);

                throw new StartSslException(server, e);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PlasticPipe");
    }
}

/*
 * Hosts a WebSocket endpoint at PATH_ROOT on the given port and pushes text messages to connected
 * clients by id. The connection is plain ws, or wss when a certificate path is given. The
 * constructor builds the server, registers a per-connection behavior factory and, for TLS,
 * installs a certificate that carries a private key. Start must run before any SendTo, because it
 * caches the service host whose session manager SendTo uses. Each send is queued on the thread
 * pool, so callers never wait for delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;


using Codice.LogWrapper;
using WebSocketSharp.Server;

using Codice.Utils;

using WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys;


namespace Codice.CM.Server.WebSockets
{
    internal class PlasticWebSocketServer
    {
        internal PlasticWebSocketServer(
            int port,
            string certificatePath,
            string password,
            RequestResponse requestResponse,
            ClientsRegistry clientsRegistry,
            ClientProcessRestarter clientProcessRestarter)
        {
            // TLS is on only when a certificate path is given; null or empty means plain ws.
            bool useSSL = !(String.IsNullOrEmpty(certificatePath));

            mLog.InfoFormat(
                "Creating websocketserver. Port: {0}. CertificatePath: {1}",
                port, certificatePath);

            mWebSocketServer = new WebSocketServer(port, useSSL);

            mWebSocketServer.Log.Output = WebSocketLog.Log;

            var authenticateClient = new AuthenticateClient(
                ApiKeyStorageDisk.GetDefaultStoragePath());

            // The factory runs once per connection, so every behavior instance shares the single
            // authenticator and the registry, restarter and request-response objects passed in.
            mWebSocketServer.AddWebSocketService<PlugWebSocketBehavior>(
                PATH_ROOT,
                () => new PlugWebSocketBehavior(
                    authenticateClient,
                    clientsRegistry, clientProcessRestarter,
                    requestResponse));

            // Without TLS the SSL configuration is never touched.
            if (!useSSL)
                return;

            mWebSocketServer.SslConfiguration.ServerCertificate = 
                LoadCertificate(certificatePath, password);

            mWebSocketServer.SslConfiguration.ClientCertificateValidationCallback =
                new RemoteCertificateValidationCallback(ValidationCallback);
        }
        
        internal string GetWebSocketUrl()
        {
            return string.Format("{0}://localhost:{1}{2}",
                mWebSocketServer.IsSecure ? "wss" : "ws",
                mWebSocketServer.Port,
                PATH_ROOT);
        }

        internal void Start()
        {
            // With KeepClean off, the server does not periodically remove inactive sessions.
            mWebSocketServer.KeepClean = false;
            mWebSocketServer.Start();

            // Only one service is registered, so the first path is PATH_ROOT, and its host is
            // cached for SendTo.
            var path = mWebSocketServer.WebSocketServices.Paths.First();
            mWebSocketService = mWebSocketServer.WebSocketServices[path];
        }

        internal void Stop()
        {
            // On platforms other than Windows, Stop returns without stopping the server.
            if (!PlatformIdentifier.IsWindows())
                return;

            mWebSocketServer.Stop();
        }

        internal void SendTo(string message, List<string> clientIds)
        {
            SendTo(message, clientIds, mWebSocketService.Sessions);
        }

        internal void SendTo(
            string message,
            string clientId)
        {
            SendTo(message, clientId, mWebSocketService.Sessions);
        }

        internal static void SendTo(string message, List<string> clientIds, WebSocketSessionManager sessions)
        {
            foreach (string clientId in clientIds)
            {
                SendTo(message, clientId, sessions);
            }
        }

        static void SendTo(string message, string clientId, WebSocketSessionManager sessions)
        {
            // The task is not awaited, so send exceptions never reach the caller, and messages to
            // different clients may go out in any order.
            Task.Run(() => sessions.SendTo(message, clientId));
        }

        static bool ValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Allow Untrusted Certificates for now
            return true;
        }

        static X509Certificate2 LoadCertificate(
            string certificatePath,
            string password)
        {
            var certificateCollection = new X509Certificate2Collection();

            certificateCollection.Import(
                certificatePath,
                password,
                X509KeyStorageFlags.PersistKeySet);

            // Returns the first imported certificate that has a private key; if none has one, null
            // is returned and becomes the server certificate.
            var enumerator = certificateCollection.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 cert = enumerator.Current;

                if (cert.PrivateKey != null)
                    return cert;
            }

            return null;
        }

        const string PATH_ROOT = "/plug";

        readonly WebSocketServer mWebSocketServer;

        /// <summary>
        /// Marked volatile because Start writes it while SendTo may read it from other threads.
        /// </summary>
        volatile WebSocketServiceHost mWebSocketService;

        static readonly ILog mLog = LogManager.GetLogger("websocket");
    }
}

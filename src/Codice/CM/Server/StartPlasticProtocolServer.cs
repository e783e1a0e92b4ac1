/*
 * Starts the server's socket listeners. Start takes endpoints from the network configuration file,
 * or converts the remoting configuration when that yields none. It then cleans them, merges the
 * ports given on the command line and hands them to StartEndpoints. StartEndpoints creates a TCP
 * or UDT server for each endpoint, gives secured endpoints a certificate, starts the server and
 * returns it paired with its endpoint. An endpoint that fails a check is logged and skipped
 * without stopping the others.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using PlasticPipe;
using PlasticPipe.Certificates;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using Codice.CM.Server.Configuration;

namespace Codice.CM.Server
{
    /// <summary>
    /// Pairs a started server with the endpoint settings it was created from.
    /// </summary>
    public class RunningSocketBasedServer
    {
        public readonly NetworkConfiguration.EndPoint EndPoint;
        public readonly IPlasticProtocolServer Server;

        public RunningSocketBasedServer(
            NetworkConfiguration.EndPoint endPoint,
            IPlasticProtocolServer server)
        {
            this.EndPoint = endPoint;
            this.Server = server;
        }
    }

    public static class StartPlasticProtocolServer
    {
        public static List<RunningSocketBasedServer> Start(
            StubList stubList,
            string remotingConfFile,
            string networkConfFile,
            PortConf port, PortConf sslPort)
        {
            List<NetworkConfiguration.EndPoint> endPoints =
                NetworkConfiguration.Load(networkConfFile);

            // The remoting file is read only when the network file gives no endpoints. If it is
            // missing too, the empty list still goes through cleaning and merging.
            if (endPoints.Count == 0)
            {
                // There's no NetworkConfiguration, try to fallback
                // to RemotingConfiguration
                if (File.Exists(remotingConfFile))
                {
                    endPoints = ConvertRemotingToNetwork.FromString(File.ReadAllText(remotingConfFile));
                }
            }

            // NetworkConfiguration is _optional_
            // 3 situations.. No configuration file, conf file exists but
            // there's no endpoint information or there's endpoint information.

            endPoints = CleanNetworkEndPoints.CleanEndPoints(endPoints);

            // The merge works on the list passed in; nothing is assigned from it.
            CleanNetworkEndPoints.MergeWithCommandLineOptions(endPoints, port, sslPort);

            return StartEndpoints(stubList, endPoints);
        }

        internal static List<RunningSocketBasedServer> StartEndpoints(
            StubList stubList,
            List<NetworkConfiguration.EndPoint> endPoints)
        {
            List<RunningSocketBasedServer> result = new List<RunningSocketBasedServer>();

            foreach (NetworkConfiguration.EndPoint endPoint in endPoints)
            {
                // An empty BindTo listens on all interfaces. A non-empty value must parse as an IP
                // address, or the endpoint is skipped.
                IPAddress localIp = IPAddress.Any;

                if (!string.IsNullOrEmpty(endPoint.BindTo) &&
                    !IPAddress.TryParse(endPoint.BindTo, out localIp))
                {
                    mLog.ErrorFormat(
                        "Port: {0}. Won't start because the BindTo address is wrong: {1}",
                        endPoint.Port, endPoint.BindTo);

                    continue;
                }

                IPlasticProtocolServer newServer = null;

                // Every transport type other than Tcp is served over UDT, which takes no
                // RejectRemoteRequests setting.
                if (endPoint.Type == NetworkConfiguration.EndPoint.TransportType.Tcp)
                {
                    newServer = ServerBasedOnTcpSocket.Create(
                        stubList,
                        FlexibleBufferPool.Shared,
                        endPoint.Port,
                        endPoint.GetSocketSettings(),
                        endPoint.RejectRemoteRequests,
                        localIp,
                        endPoint.ReuseAddress);
                }
                else
                {
                    newServer = ServerBasedOnUdtSocket.Create(
                        stubList,
                        FlexibleBufferPool.Shared,
                        endPoint.Port,
                        endPoint.GetSocketSettings(),
                        localIp,
                        endPoint.ReuseAddress);
                }

                System.Security.Cryptography.X509Certificates.X509Certificate cert = null;

                // An endpoint without security needs no certificate; every other security type
                // needs one, or the endpoint is skipped.
                if (endPoint.Security != NetworkConfiguration.EndPoint.SecurityType.None)
                {
                    // A configured PFX file needs its password, which is stored encrypted and
                    // decrypted here. Without a PFX file, a self-signed certificate is created at
                    // the default path and loaded with the built-in password.
                    if (!string.IsNullOrEmpty(endPoint.SslPfxFile))
                    {
                        if (string.IsNullOrEmpty(endPoint.SslPfxFilePassword))
                        {
                            mLog.ErrorFormat(
                                "Port: {0}. Can't start because the SslPfxFilePassword is missing.",
                                endPoint.Port);

                            continue;
                        }

                        cert = PfxCertificate.Load(
                            endPoint.SslPfxFile, 
                            CryptoServices.GetDecryptedPassword(endPoint.SslPfxFilePassword));
                    }
                    else
                    {
                        string certPath = SelfSignedCertificate.GetFullPathForPfx(DEFAULT_SELF_SIGNED_CERT_NAME);
                        SelfSignedCertificate.Create(certPath);
                        cert = PfxCertificate.Load(certPath, DEFAULT_SELF_SIGNED_CERT_PASS);
                    }

                    // The endpoint is skipped when no certificate could be loaded.
                    if (cert == null)
                    {
                        mLog.ErrorFormat(
                            "Port: {0}. Can't start because can't load the SSL cert",
                            endPoint.Port);

                        continue;
                    }

                    newServer.SetCertificate(cert);
                }

                // Start is reached only after every check has passed and any needed certificate is
                // set; skipped endpoints never start.
                newServer.Start();

                // Logs every endpoint setting, showing the PFX password only as a mask when one is
                // set.
                mLog.InfoFormat("Listening on " +
                    "Port: {0}. Type: {1}. Security: {2}. BindTo: {3}. " +
                    "RejectRemoteRequests: {4}. Receive timeout: {5} ms. " +
                    "Send timeout: {6} ms. ReceiveBufferSize: {7} bytes. SendBufferSize: {8} bytes. " +
                    "SslPfxFile: {9}. SslPfxFilePassword: {10}. ReuseAddress: {11}",
                    endPoint.Port,
                    endPoint.Type,
                    endPoint.Security,
                    endPoint.BindTo,
                    endPoint.RejectRemoteRequests,
                    endPoint.ReceiveTimeoutMsec,
                    endPoint.SendTimeoutMsec,
                    endPoint.ReceiveBufferSizeBytes,
                    endPoint.SendBufferSizeBytes,
                    endPoint.SslPfxFile,
                    string.IsNullOrEmpty(endPoint.SslPfxFilePassword) ? string.Empty : "****",
                    endPoint.ReuseAddress);

                // Only started servers are returned, so the list can be shorter than endPoints, or
                // empty.
                result.Add(new RunningSocketBasedServer(
                    endPoint, newServer));
            }

            return result;
        }

        const string DEFAULT_SELF_SIGNED_CERT_NAME = "ssl-certificate.pfx";
        const string DEFAULT_SELF_SIGNED_CERT_PASS = "PFX_PASSWORD_PLACEHOLDER";

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}

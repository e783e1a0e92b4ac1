/*
 * Returns service objects for a server. When the server is this one, the instance comes from the
 * ServiceGarage; otherwise it is a proxy over Remoting or the Plastic protocol. The protocol for
 * each host is looked up in a ProtocolControl read from plasticpipeprotocol.conf next to the
 * executing assembly, and a host with no record is probed and the outcome saved. Plastic protocol
 * proxies send calls through InvokeMethodWithCmCallContextCreds, which uses the current
 * CmCallContext credentials and renews them when a token expires. Cloud organizations resolve to a
 * region through ResolveCloudServer, which caches regions in cloudregions.conf and queries a web
 * API on a miss. Lazy statics are created under mLock.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using Codice.CM.Common;
using PlasticPipe;
using PlasticPipe.PlasticProtocol.Client;
using static PlasticPipe.PlasticProtocol.Client.CapabilityNegotiation;
using PlasticPipe.PlasticProtocol.Client.Proxies;
using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.ProtocolSelection;
using PlasticPipe.Remoting;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Codice.CM.Interfaces;
using Codice.Utils.Buffers;
using PlasticPipe.Client;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public static class ServiceLocator
    {
        /// <summary>
        /// The garage is used only when one is given and the server string names this server. A
        /// null result from it goes to GetRemoteService, like every other case.
        /// </summary>
        public static object GetServiceLocallyOrRemotely(string server, Type type, string serviceName, ServiceGarage garage)
        {
            object result = null;

            if (garage != null &&
                ServerSettings.Get().IsSameServer(server))
            {
                result = garage.FindService(serviceName);
            }

            if (result != null)
                return result;

            PlasticServer plasticServer = mBuildPlasticServer.FromString(server);

            return GetRemoteService(plasticServer, type, serviceName);
        }

        public static object GetRemoteService(
            PlasticServer server,
            Type type,
            string serviceName)
        {
            InitProtocolControl();

            ProtocolSelection.ProtocolType protocolType =
                mProtocolControl.GetProtocol(server.Host);

            // UDT endpoints are forced to the Plastic protocol whatever the per-host record says.
            if (server.Protocol == PlasticProtocols.UdtProtocol)
                protocolType = ProtocolSelection.ProtocolType.Plastic;

            // The per-host record decides first. A value that is neither Remoting nor Plastic
            // falls through to the probe below.
            switch (protocolType)
            {
                case ProtocolSelection.ProtocolType.Remoting:
                    return CreateRemotingProxy(server, type, serviceName);

                case ProtocolSelection.ProtocolType.Plastic:
                    return CreatePlasticProtocolProxy(server, serviceName);
            }

            // The tick count is read only to log how long the probe took.
            int t = Environment.TickCount;

            // Exceptions other than CannotNegotiateException escape here and leave the host
            // unrecorded, so the next call probes again.
            protocolType = FindProtocolForServer(server);

            mLog.DebugFormat("Protocol for {0} is {1}. {2} ms", 
                server.FullFormedUrl, 
                protocolType.ToString(), 
                Environment.TickCount - t);

            // Recording the outcome lets later calls for this host pick the proxy type without
            // contacting the server.
            mProtocolControl.SetProtocol(server.Host, protocolType);

            if (protocolType == ProtocolSelection.ProtocolType.Remoting)
                return CreateRemotingProxy(server, type, serviceName);

            return CreatePlasticProtocolProxy(server, serviceName);
        }

        /// <summary>
        /// The SEID's Data and Password serve as the user name and password for the region lookup.
        /// </summary>
        public static bool TryGetOrganizationRegion(PlasticServer server, SEID seid, out CloudOrganizationRegion region)
        {
            return GetResolveCloudServer().TryGetOrganizationRegion(server, seid.Data, seid.Password, out region);
        }

        public static BuildPlasticServer GetBuildPlasticServer()
        {
            return mBuildPlasticServer;
        }

        /// <summary>
        /// Maps a cloud organization to the host and port of its region for ClientTransport.
        /// Answers come from the file-backed cache or, on a miss, from the web API.
        /// </summary>
        class ResolveCloudServer : ClientTransport.IResolveCloudServer
        {
            internal ResolveCloudServer(string cloudRegionsConfFile)
            {
                mCache = new CloudOrganizationRegionList(
                    CloudOrganizationRegionList.Store.FromFile(cloudRegionsConfFile));

                mCloudRegionsConfigFile = cloudRegionsConfFile;
            }

            internal bool TryGetOrganizationRegion(
                PlasticServer server,
                string user,
                string passwd,
                out CloudOrganizationRegion region)
            {
                if (mCache.TryResolveFromCache(
                    server.Organization, out region))
                    return true;

                // Only successful API answers are cached and written to the file, so a failure is
                // looked up again next time.
                if (FromApi(user, passwd, server.Organization, out region))
                {
                    mCache.AddToCacheAndSaveToFile(mCloudRegionsConfigFile, region);
                    return true;
                }

                return false;
            }

            bool ClientTransport.IResolveCloudServer.TryResolve(
                PlasticServer server, out string host, out int port, out string error)
            {
                CloudOrganizationRegion region;

                // Credentials come from the current call context, so the lookup runs as the
                // calling user.
                string user = CmCallContext.Current.GetUser().Data;
                string passwd = CmCallContext.Current.GetUser().Password;

                if (!TryGetOrganizationRegion(server, user, passwd, out region))
                {
                    host = string.Empty;
                    port = -1;
                    // A failed lookup reports the region's error message when there is one and an
                    // empty string otherwise, with host empty and port -1.
                    error = (region == null || region.Error == null) ?
                        string.Empty : region.Error.Message;
                    return false;
                }

                error = string.Empty;

                FromServerString(region.Server, out host, out port);

                return true;
            }

            void ClientTransport.IResolveCloudServer.OrganizationMigratedToNewLocation(
                string organization)
            {
                // Dropping the entry makes the next TryResolve for this organization ask the API
                // for its new region.
                mCache.RemoveFromCacheAndSaveToFile(mCloudRegionsConfigFile, organization);
            }

            static bool FromApi(
                string user,
                string passwd,
                string organization,
                out CloudOrganizationRegion region)
            {
                Uri url = new Uri(string.Format(
                    API_CMP_ORG_REGION, organization));

                HttpWebRequest cmpRequest = WebRequest.CreateHttp(url);

                cmpRequest.Method = "GET";

                // Basic credentials are the UTF-8 bytes of user:password in Base64; user a with
                // password b gives a:b, which is sent as YTpi.
                var encoded = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(string.Format("{0}:{1}", user, passwd)));

                if (!string.IsNullOrEmpty(encoded))
                {
                    cmpRequest.Headers.Add(
                        AUTHORIZATION_HEADER, AUTHORIZATION_BASIC + encoded);
                }

                // The GET request has no body, so its length is set to zero.
                cmpRequest.ContentLength = 0;

                using (WebResponse response = cmpRequest.GetResponse()) // Never inline this line
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    var res = sr.ReadToEnd();

                    // An empty response body counts as no region instead of being passed to the
                    // JSON deserializer.
                    if (string.IsNullOrEmpty(res))
                    {
                        region = null;
                        return false;
                    }

                    region = JsonConvert.DeserializeObject<CloudOrganizationRegion>(res);

                    // error because the organization doesn't exist
                    // or because of lack of permissions in the organization
                    if (region == null || region.Error != null)
                        return false;
                }

                return true;
            }

            static void FromServerString(string serverString, out string host, out int port)
            {
                // The region's server string is parsed by the same builder that parses server
                // strings elsewhere in this class.
                PlasticServer rep = mBuildPlasticServer.FromString(serverString);
                    
                host = rep.Host;
                port = rep.Port;
            }

            const string API_CMP_ORG_REGION =
                "https://cloud.example/api/cloud/organizations/{0}/region";

            const string AUTHORIZATION_HEADER = "Authorization";
            const string AUTHORIZATION_BASIC = "Basic ";

            readonly CloudOrganizationRegionList mCache;
            readonly string mCloudRegionsConfigFile;
        }

        /// <summary>
        /// Invokes Plastic protocol methods with the credentials of the current CmCallContext. On
        /// CmTokenExpiredException it gets a new SEID with the same user and password, retries
        /// once, and stores the new credentials in the context.
        /// </summary>
        class InvokeMethodWithCmCallContextCreds : IInvokeMethod
        {
            internal InvokeMethodWithCmCallContextCreds(ClientTransport ct)
            {
                mClientTransport = ct;
            }

            void IInvokeMethod.Invoke(PlasticServer server, PlasticMethods method, INetworkMessage msg, INetworkMessage response)
            {
                Credentials c = CmCallContext.Current.GetCredentials();

                try
                {
                    mClientTransport.InvokeMethod(server, method, c, msg, response);
                }
                catch (CmTokenExpiredException e)
                {
                    // GetSeid is the renewal call itself and is made through this invoker, so an
                    // expired token there is rethrown instead of starting another renewal.
                    if (method == PlasticMethods.GetSeid)
                        throw;

                    // The token expired, let's use the user/pass provided to renew the credentials
                    mLog.DebugFormat(
                        "Invoke remote method {0} on {1} failed with {2}. Will try to renew credentials.",
                        method, server.OriginalUrl, e.Message);

                    SEID seid = null;

                    try
                    {
                        seid = ((ISecurityHandler)new SecurityHandlerProxy(
                            server, this)).GetSEID(
                            c.User.Data,
                            c.User.Password);
                    }
                    catch (Exception error)
                    {
                        // A renewal error is only logged; the caller then receives the original
                        // token-expired exception.
                        mLog.DebugFormat("Error trying to renew credentials. {0}", error.Message);
                    }

                    if (seid == null)
                        throw;

                    // The new credentials keep the original mode and replace only the SEID.
                    var newCreds = new Credentials(seid, c.Mode);

                    mClientTransport.InvokeMethod(
                        server, method, newCreds, msg, response);

                    // The context is updated only after the retry returns, so a failed retry
                    // leaves the old credentials in place.
                    CmCallContext.Current.SetCredentials(newCreds);
                }
            }

            ulong IInvokeMethod.GetSentBytes()
            {
                return mClientTransport.GetSentBytes();
            }

            ulong IInvokeMethod.GetRecvBytes()
            {
                return mClientTransport.GetRecvBytes();
            }

            readonly ClientTransport mClientTransport;
        }

        static string GetRemotingConnection(
            PlasticServer server, string serviceName)
        {
            // The service URL joins the server's full URL and the service name with a slash, for
            // example <url>/ReplicationHandler.
            return string.Format("{0}/{1}",
                server.FullFormedUrl, serviceName);
        }

        static object CreatePlasticProtocolProxy(PlasticServer plasticServer, string objectName)
        {
            // The shared buffer pool is passed when LZ4 is enabled in the server configuration;
            // otherwise null is passed.
            FlexibleBufferPool bufferPool = ServerConf.Get().GetPlasticProtoEnableLz4() ?
                FlexibleBufferPool.Shared : null;

            // Each proxy gets a new transport. The SSL and call-context support caches and the
            // cloud resolver passed to it are shared statics.
            ClientTransport ct = ClientTransport.Create(
                mSslSupportedByServer,
                mCallContextMsgSupportByServer,
                bufferPool,
                ResolveNameToIp,
                ServerConf.Get().GetSocketConnectTimeoutMillisec(),
                GetResolveCloudServer());

            return ProxyCreator.Create(
                objectName, plasticServer,
                new InvokeMethodWithCmCallContextCreds(ct));
        }

        static object CreateRemotingProxy(PlasticServer server, Type type, string serviceName)
        {
            return RemotingActivator.GetObject(type,
                GetRemotingConnection(server, serviceName));
        }

        static ProtocolSelection.ProtocolType FindProtocolForServer(PlasticServer server)
        {
            // Probes run one at a time under mLock, the same lock that guards the lazy statics.
            lock (mLock)
            {
                var repHandler = CreatePlasticProtocolProxy(server, "ReplicationHandler") as IReplicationHandler;

                try
                {
                    // A call that returns shows the Plastic protocol works; only a
                    // CannotNegotiateException selects Remoting.
                    repHandler.ContactServer(string.Empty /*Not important*/);

                    return ProtocolSelection.ProtocolType.Plastic;
                }
                catch (CannotNegotiateException e)
                {
                    mLog.InfoFormat("Failed to use Plastic protocol with {0}. Downgrading to Remoting. {1}",
                        server.FullFormedUrl, e.Message);

                    mLog.Debug(e.StackTrace);

                    return ProtocolSelection.ProtocolType.Remoting;
                }
            }
        }

        static void InitProtocolControl()
        {
            // The lock keeps concurrent first calls from creating two ProtocolControl instances.
            lock (mLock)
            {
                if (mProtocolControl != null)
                    return;

                string binLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string protocolConfPath = Path.Combine(binLocation, "plasticpipeprotocol.conf");
                mProtocolControl = new ProtocolControl(protocolConfPath);
            }
        }

        static ResolveCloudServer GetResolveCloudServer()
        {
            // Creation is double-checked. The check outside the lock skips locking once the
            // resolver exists, and the check inside ensures only one instance is created.
            if (mResolveCloudServer != null)
                return mResolveCloudServer;

            lock (mLock)
            {
                if (mResolveCloudServer != null)
                    return mResolveCloudServer;

                mResolveCloudServer = new ResolveCloudServer(
                    Path.Combine(ServerPath.GetConfigFolder(), FILE_CLOUDREGIONS_CONF));

                return mResolveCloudServer;
            }
        }

        const string FILE_CLOUDREGIONS_CONF = "cloudregions.conf";

        static PlasticPipe.ProtocolControl mProtocolControl;
        static ResolveCloudServer mResolveCloudServer;

        static object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("ServiceLocator");

        static BuildPlasticServer mBuildPlasticServer = new BuildPlasticServer();

        // We want to remember the protocol variants supported by server, so that
        // once discovered, no need to do some extra communications
        static SslSupportedByServer mSslSupportedByServer = new SslSupportedByServer();
        static CallContextMsgSupportByServer mCallContextMsgSupportByServer = new CallContextMsgSupportByServer();
        public static readonly DnsResolveNameToIp ResolveNameToIp = new DnsResolveNameToIp();
    }
}

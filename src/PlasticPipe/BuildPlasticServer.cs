using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe
{
    public class BuildPlasticServer
    {
        /// <summary>
        /// Thread-safe map from the exact input string to its parsed result. The dictionary
        /// instance is also the lock object, and a null dictionary turns caching off, so every
        /// lookup misses and every Set or Clear does nothing.
        /// </summary>
        public class PlasticServerCache
        {
            internal bool TryGet(
                string server,
                out PlasticServer result)
            {
                result = null;

                if (mCachedServers == null)
                    return false;

                lock(mCachedServers)
                {
                    return mCachedServers.TryGetValue(server, out result);
                }
            }

            internal void Set(string url, PlasticServer value)
            {
                if (mCachedServers == null)
                    return;

                lock (mCachedServers)
                {
                    // The first value stored for a key wins; a later Set for the same url is
                    // ignored rather than replacing it.
                    if (mCachedServers.ContainsKey(url))
                        return;

                    mCachedServers.Add(url, value);
                }
            }

            internal void Clear()
            {
                if (mCachedServers == null)
                    return;

                lock (mCachedServers)
                {
                    mCachedServers.Clear();
                }
            }

            /// <summary>
            /// After this, every TryGet misses and every Set and Clear does nothing, so FromString
            /// parses the string again on each call.
            /// </summary>
            public void DisableForTesting()
            {
                mCachedServers = null;
            }

            Dictionary<string, PlasticServer> mCachedServers =
                new Dictionary<string, PlasticServer>();
        }

        internal const string ProtocolSeparator = "://";
        internal const string TUBE_PREFIX = "tube";

        private const string CLOUD_HOST_NAME = "cloud.scmservice.example";
        public const string UNRESOLVED_CLOUD_REGION_HOST_NAME = "unresolved-cloud-region.scmservice.example";
        private const string CLOUD_AZURE_HOST_NAME = "production.scmservice.example";
        private const string LOCAL_ONLY_SERVER_HOST_NAME = "127.0.0.1";
        private const int LOCAL_ONLY_SERVER_PORT = 8084;

        /// <summary>
        /// The new server is parsed before the cache is cleared. Clearing is needed because cached
        /// results carry an IsCloud flag computed against the previous alternative server. A null
        /// url yields Invalid, which turns the alternative off.
        /// </summary>
        public void SetAlternativeCloudServer(string alternativeCloudServerUrl)
        {
            mAlternativeCloudServer = FromString(alternativeCloudServerUrl);
            mPlasticServerCache.Clear();
        }

        PlasticServerCache mPlasticServerCache = new PlasticServerCache();
        /// <summary>
        /// Invalid here means no alternative cloud server is configured.
        /// </summary>
        PlasticServer mAlternativeCloudServer = PlasticServer.Invalid;

        public PlasticServer FromString(string url)
        {
            if (url == null)
            {
                return PlasticServer.Invalid;
            }

            PlasticServer result;
            // Cached instances are shared, so a later SetHostAndPortForCloudServer on one of them
            // is seen by every caller that parses the same string.
            if (mPlasticServerCache.TryGet(url, out result))
                return result;

            string full = url;
            // This is null when the string has no "://" separator; ParseHost may then fill it in.
            string protocol = ParseProcotol(url);
            string host;
            int port;
            string organization;
            bool bIsTube;
            bool bIsCloud;
            bool bIsLocalOnly;

            ParseHost(
                url,
                ref protocol,
                out host,
                out port,
                out organization,
                out bIsTube,
                out bIsCloud,
                out bIsLocalOnly);

            // Failed parses are cached as Invalid too, so a bad string is parsed only once until
            // the cache is cleared.
            if (string.IsNullOrEmpty(host))
            {
                mPlasticServerCache.Set(url, PlasticServer.Invalid);
                return PlasticServer.Invalid;
            }

            // Reached for an unprefixed host:port or tube address that is not a cloud host; for
            // example "myhost:8087" gets TcpProtocol here.
            if (string.IsNullOrEmpty(protocol))
                protocol = PlasticProtocols.TcpProtocol;

            // an alternative cloud server is also treated as cloud
            if (!bIsCloud)
                bIsCloud = IsAlternativeCloudServer(host, mAlternativeCloudServer);

            var server = new PlasticServer(
                full, protocol, host, port, organization, 
                bIsTube, bIsLocalOnly, bIsCloud,
                GetFullFormedUrl(protocol, bIsTube, host, port));

            mPlasticServerCache.Set(url, server);
            return server;
        }

        /// <summary>
        /// Invalid urls count as not cloud; for valid ones the flag also covers a match against the
        /// alternative cloud server.
        /// </summary>
        public bool IsCloudUrl(string url)
        {
            PlasticServer server = FromString(url);
            if (server == PlasticServer.Invalid)
                return false;

            return server.IsCloud;
        }

        /// <summary>
        /// Every out value is first set to an empty or false default, so a string that matches none
        /// of the four branches leaves host empty, and FromString treats that as invalid. Branch
        /// order matters: "cloud:8087" takes the host:port branch and keeps host "cloud", and only
        /// the final IsCloudHost check marks it as cloud.
        /// </summary>
        static void ParseHost(
            string url,
            ref string protocol,
            out string host,
            out int port,
            out string organization,
            out bool bIsTube,
            out bool bIsCloud,
            out bool bIsLocalOnly)
        {

            string serverPart = SafeExtractProtocol(url, protocol);
            string serverPartWithoutOrg = SafeExtractUri(serverPart);

            organization = ServerOrganizationParser.GetOrganizationFromServer(serverPartWithoutOrg);

            if (!string.IsNullOrEmpty(organization))
                serverPartWithoutOrg = ServerOrganizationParser.GetServerWithoutOrganization(serverPartWithoutOrg);

            host = string.Empty;
            port = 0;
            bIsTube = false;
            bIsCloud = false;
            bIsLocalOnly = false;

            // "tube:abc" gives host "abc" and port -1, while "tube:" gives an empty host and so
            // Invalid.
            if (serverPartWithoutOrg.StartsWith(TUBE_PREFIX + ":"))
            {
                ParseTube(serverPartWithoutOrg, out host, out port, out bIsTube);
            }
            else if (serverPartWithoutOrg.IndexOf(':') > 0)
            {
                // IndexOf > 0 needs text before the colon; a string that starts with a colon falls
                // through to the alias checks.
                ParseHostWithPort(serverPartWithoutOrg, out host, out port);
            }
            else if (IsCloudHost(serverPartWithoutOrg))
            {
                ParseCloudAlias(serverPartWithoutOrg, out host, out port, ref protocol, out bIsCloud);
            }
            else if(IsLocalOnlyServer(serverPartWithoutOrg))
            {
                // The local alias replaces whatever protocol was parsed from the prefix.
                ParseLocalOnlyServer(serverPartWithoutOrg, out host, out port, out protocol, out bIsLocalOnly);
            }

            if (string.IsNullOrEmpty(host))
                return;

            // Catches cloud host names that arrived through host:port or a tube, and defaults
            // their protocol to SSL when no prefix gave one.
            if (IsCloudHost(host))
            {
                bIsCloud = true;
                if (string.IsNullOrEmpty(protocol))
                    protocol = PlasticProtocols.SslProtocol;
            }
        }

        /// <summary>
        /// Keeps the text before the first '/', so "host:8087/repo" becomes "host:8087". A string
        /// that starts with '/' or has none is returned whole.
        /// </summary>
        static string SafeExtractUri(string serverPart)
        {
            string result = serverPart;

            int idx = serverPart.IndexOf('/');
            if (idx > 0)
                result = serverPart.Substring(0, idx);

            return result;
        }

        /// <summary>
        /// The second ':'-separated token becomes the host. The port stays -1 because tube
        /// addresses carry none, and GetFullFormedUrl leaves it out.
        /// </summary>
        static void ParseTube(string hostPart, out string host, out int port, out bool bIsTube)
        {
            string[] tokens = hostPart.Split(':');

            bIsTube = true;
            host = tokens[1];
            port = -1;
        }

        /// <summary>
        /// A non-numeric port leaves host empty, so the url becomes Invalid. With more than two
        /// tokens only the first two are used, so "h:1:2" gives host "h" and port 1.
        /// </summary>
        static void ParseHostWithPort(string hostPart, out string host, out int port)
        {
            string[] tokens = hostPart.Split(':');
            host = string.Empty;

            if (!int.TryParse(tokens[1], out port))
                return;

            host = tokens[0];
        }

        /// <summary>
        /// The input text is not used. Every alias maps to the unresolved-region host with port -1,
        /// and any protocol other than the two SSL variants is replaced by plain SSL.
        /// </summary>
        static void ParseCloudAlias(
            string hostPart, out string host, out int port, ref string protocol, out bool bIsCloud)
        {
            host = UNRESOLVED_CLOUD_REGION_HOST_NAME;
            port = -1;

            if (protocol != PlasticProtocols.SslUdtProtocol && protocol != PlasticProtocols.SslProtocol)
                protocol = PlasticProtocols.SslProtocol;

            bIsCloud = true;
        }

        /// <summary>
        /// The input is ignored; the result is always the fixed loopback address and port, with
        /// TCP.
        /// </summary>
        static void ParseLocalOnlyServer(
            string hostPart, out string host, out int port, out string protocol, out bool bIsLocalOnly)
        {
            host = LOCAL_ONLY_SERVER_HOST_NAME;
            port = LOCAL_ONLY_SERVER_PORT;
            bIsLocalOnly = true;
            protocol = PlasticProtocols.TcpProtocol;
        }

        /// <summary>
        /// Assumes the separator comes right after the protocol, which holds whenever the protocol
        /// came from ParseProcotol on the same url.
        /// </summary>
        internal static string SafeExtractProtocol(string url, string protocol)
        {
            if (protocol == null)
                return url;

            if (!url.StartsWith(protocol))
                return url;

            return url.Substring(protocol.Length+ProtocolSeparator.Length);
        }

        static bool IsCloudHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            return host.Equals("cloud", StringComparison.InvariantCultureIgnoreCase)
                || host.Equals(CLOUD_HOST_NAME, StringComparison.InvariantCultureIgnoreCase)
                || host.Equals(CLOUD_AZURE_HOST_NAME, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static string ParseProcotol(string url) 
        {
            string[] tokens = url.Split(new string[] { ProtocolSeparator }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
                return null;

            return tokens[0];
        }

        /// <summary>
        /// Only the literal word "local", in any case, qualifies. ProtocolControl also calls this
        /// on raw server strings.
        /// </summary>
        internal static bool IsLocalOnlyServer(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            return host.Equals("local", StringComparison.InvariantCultureIgnoreCase);
        }

        static string GetFullFormedUrl(
            string protocol, bool bIsTube, string host, int port)
        {
            if (!bIsTube)
                return string.Format("{0}{1}{2}:{3}",
                    protocol, ProtocolSeparator, host, port);

            return string.Format("{0}{1}{2}:{3}",
                protocol, ProtocolSeparator, TUBE_PREFIX, host);
        }

        /// <summary>
        /// Only host names are compared, ignoring case; ports and protocol play no part.
        /// </summary>
        static bool IsAlternativeCloudServer(string host, PlasticServer alternativeCloudServer)
        {
            if (alternativeCloudServer == PlasticServer.Invalid)
                return false;

            return string.Equals(host, alternativeCloudServer.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}

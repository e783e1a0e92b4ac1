/*
 * Describes a parsed server address produced by BuildPlasticServer, with a shared Invalid instance
 * that callers compare by reference. Host and Port are the only parts that can change after
 * construction, through SetHostAndPortForCloudServer. EqualsTo treats two cloud servers as the
 * same whenever their organization matches.
 */
namespace PlasticPipe
{
    public class PlasticServer
    {
        /// <summary>
        /// Callers detect a failed parse by comparing the reference with this instance, not by its
        /// contents.
        /// </summary>
        public static PlasticServer Invalid = new PlasticServer("invalid", string.Empty, string.Empty, -1, string.Empty, false, false, false, string.Empty);

        public readonly string OriginalUrl;
        public readonly string Protocol;
        public readonly string Organization;
        public readonly bool IsTube;
        public readonly bool IsCloud;
        public readonly bool IsLocalOnly;
        public readonly string FullFormedUrl;

        public string Host { get { return mHost; } }
        public int Port { get { return mPort; } }

        string mHost;
        int mPort;

        internal PlasticServer(
            string originalUrl,
            string protocol,
            string host,
            int port,
            string organization,
            bool bIsTube,
            bool bIsLocalOnly,
            bool bIsCloud,
            string fullFormedUrl)
        {
            OriginalUrl = originalUrl;
            Protocol  = protocol;
            mHost = host;
            mPort = port;
            Organization = organization;
            IsTube = bIsTube;
            IsCloud = bIsCloud;
            IsLocalOnly = bIsLocalOnly;
            FullFormedUrl = fullFormedUrl;
        }

        /// <summary>
        /// The check is not symmetric. A cloud server never equals a non-cloud one, but a non-cloud
        /// server compared with a cloud one falls through to the full field check. Two cloud
        /// servers match on organization alone, whatever their hosts.
        /// </summary>
        public bool EqualsTo(PlasticServer server)
        {
            if (server == Invalid)
                return false;

            if (server == null)
                return false;

            if (IsCloud && !server.IsCloud)
                return false;

            if (IsCloud)
                return Organization == server.Organization;

            return Protocol == server.Protocol && 
                Organization == server.Organization && 
                IsTube==server.IsTube &&
                IsLocalOnly == server.IsLocalOnly &&
                Host.Equals(server.Host, System.StringComparison.OrdinalIgnoreCase) &&
                Port == server.Port;
        }

        public string GetString()
        {
            string result = Protocol + "://" + Host;
            if (Port != -1) result += ":" + Port;
            return result;
        }

        public static PlasticServer ParseForTesting(string server)
        {
            // Uses a fresh builder, so no alternative cloud server applies and the cache starts
            // empty.
            return new BuildPlasticServer().FromString(server);
        }

        /// <summary>
        /// The host is always replaced, but the port only when it is still the -1 placeholder, so
        /// an explicit port from the url is kept.
        /// </summary>
        public void SetHostAndPortForCloudServer(string host, int port)
        {
            mHost = host;

            if (mPort == -1)
                mPort = port;
        }
    }
}

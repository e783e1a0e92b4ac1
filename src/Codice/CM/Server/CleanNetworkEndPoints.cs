using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Configuration;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Filters configured endpoints and applies command-line port overrides.
    /// </summary>
    public static class CleanNetworkEndPoints
    {
        /// <summary>
        /// Invalid endpoints are skipped with a warning; on duplicate ports the first endpoint in
        /// list order is kept.
        /// </summary>
        public static List<NetworkConfiguration.EndPoint> CleanEndPoints(List<NetworkConfiguration.EndPoint> endPoints)
        {
            List<NetworkConfiguration.EndPoint> cleanEndPoints = new List<NetworkConfiguration.EndPoint>();

            HashSet<int> usedPorts = new HashSet<int>();

            for (int i = 0; i < endPoints.Count; i++)
            {
                NetworkConfiguration.EndPoint endPoint = endPoints[i];

                if (!IsEndPointWellDefined(endPoint))
                {
                    mLog.WarnFormat("Endpoint with index '{0}' is not well defined.", i);
                    continue;
                }

                if (usedPorts.Contains(endPoint.Port))
                {
                    mLog.WarnFormat("Endpoint with port '{0}' defined more than once.", endPoint.Port);
                    continue;
                }

                usedPorts.Add(endPoint.Port);

                cleanEndPoints.Add(endPoint);
            }

            return cleanEndPoints;
        }

        /// <summary>
        /// Changes the list in place: a modified port overrides the first non-SSL endpoint, or adds
        /// a TCP one if none exists.
        /// </summary>
        public static void MergeWithCommandLineOptions(List<NetworkConfiguration.EndPoint> cleanEndPoints,
            PortConf port,
            PortConf sslPort)
        {
            if (port != null && port.WasModified())
            {
                NetworkConfiguration.EndPoint noSslEndPoint = cleanEndPoints.Where(e => e.Security ==
                    NetworkConfiguration.EndPoint.SecurityType.None).FirstOrDefault();

                if (noSslEndPoint == null)
                {
                    noSslEndPoint = new NetworkConfiguration.EndPoint()
                    {
                        Security = NetworkConfiguration.EndPoint.SecurityType.None,
                        Type = NetworkConfiguration.EndPoint.TransportType.Tcp
                    };

                    cleanEndPoints.Add(noSslEndPoint);
                }

                noSslEndPoint.Port = port.Number;
            }

            if (sslPort != null && sslPort.WasModified())
            {
                // Any security type other than None counts as the SSL endpoint to override.
                NetworkConfiguration.EndPoint sslEndPoint = cleanEndPoints.Where(e => e.Security !=
                    NetworkConfiguration.EndPoint.SecurityType.None).FirstOrDefault();

                if (sslEndPoint == null)
                {
                    sslEndPoint = new NetworkConfiguration.EndPoint()
                    {
                        Security = NetworkConfiguration.EndPoint.SecurityType.Ssl,
                        Type = NetworkConfiguration.EndPoint.TransportType.Tcp
                    };

                    cleanEndPoints.Add(sslEndPoint);
                }

                sslEndPoint.Port = sslPort.Number;
            }
        }

        /// <summary>
        /// A port of 0 means unset. A secured endpoint with no pfx file is still accepted; only a
        /// pfx file without a password is rejected.
        /// </summary>
        static bool IsEndPointWellDefined(NetworkConfiguration.EndPoint endPoint)
        {
            if (endPoint.Port == 0)
            {
                mLog.WarnFormat("Found endpoint configuration with missing port.");
                return false;
            }

            if (endPoint.Security == NetworkConfiguration.EndPoint.SecurityType.None)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(endPoint.SslPfxFile))
            {
                if (!string.IsNullOrEmpty(endPoint.SslPfxFilePassword))
                    return true;

                mLog.WarnFormat("Found endpoint configuration with SslPfxFile but without SslPfsFilePassword.");
                return false;
            }

            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}

/*
 * Returns the host name that DNS gives for IPAddress.Any, ignoring any lookup error, and falls
 * back to Environment.MachineName when that name is null or empty.
 */
using System.Net;
using System;

namespace PlasticPipe.Server
{
    internal static class SafeGetHostName
    {
        internal static string Get()
        {
            string hostName = null;

            try
            {
                hostName = Dns.GetHostEntry(IPAddress.Any).HostName;
            }
            catch { }

            if (hostName == null || (hostName == ""))
                hostName = Environment.MachineName;

            return hostName;
        }
    }
}

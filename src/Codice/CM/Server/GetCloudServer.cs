using System.Collections.Generic;

using PlasticPipe;

namespace Codice.CM.Server
{
    /// <summary>
    /// Picks the cloud server among the servers a repository replicates from.
    /// </summary>
    internal static class GetCloudServer
    {
        /// <summary>
        /// The cloud server when exactly one distinct cloud server is in the list; null when
        /// there is none or more than one.
        /// </summary>
        internal static string IfUnique(
            List<string> servers, BuildPlasticServer buildPlasticServer)
        {
            if (servers == null)
                return null;

            string result = null;

            foreach (string server in servers)
            {
                if (string.IsNullOrEmpty(server) || !buildPlasticServer.IsCloudUrl(server))
                    continue;

                if (result != null && result != server)
                    return null;

                result = server;
            }

            return result;
        }
    }
}

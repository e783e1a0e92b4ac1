namespace Codice.CM.Common
{
    /// <summary>
    /// Gathers methods to handle the organization section of server specifications.
    /// </summary>
    public static class ServerOrganizationParser
    {
        /// <summary>
        /// Removes the organization section (if any) from a server specification.<br />
        /// For example, it returns "localhost:8084" from "ORG@localhost:8084".
        /// </summary>
        /// <param name="server">The server specification, like "localhost:8084" or "ORG@localhost:8084".</param>
        /// <returns>The server specification without organization.</returns>
        public static string GetServerWithoutOrganization(string server)
        {
            if (string.IsNullOrEmpty(server))
                return server;
            
            // Tube addresses carry no organization and are returned unchanged.
            if (server.StartsWith(TubeConstants.TubePrefix))
                return server;
            
            int serverSeparatorIndex = server.IndexOf(SERVER_SEPARATOR);
            if (serverSeparatorIndex == -1)
                return server;
            
            int orgStartIndex = GetOrganizationInitialIndex(server);
            if (orgStartIndex >= serverSeparatorIndex)
                throw new CmException("INVALID_SERVER_FORMAT", new object[] { server });

            return server.Remove(orgStartIndex, (serverSeparatorIndex - orgStartIndex) + 1);
        }

        /// <summary>
        /// Returns the organization specified on a server specification.<br />
        /// If there is no organization specified an empty string will be retuned.
        /// </summary>
        /// <param name="server">The server specification.</param>
        public static string GetOrganizationFromServer(string server)
        {
            if (string.IsNullOrEmpty(server))
                return string.Empty;
            
            if (server.StartsWith(TubeConstants.TubePrefix))
                return string.Empty;
            
            int serverSeparatorIndex = server.IndexOf(SERVER_SEPARATOR);
            if (serverSeparatorIndex == -1)
                return string.Empty;
            
            int orgStartIndex = GetOrganizationInitialIndex(server);
            if (orgStartIndex >= serverSeparatorIndex)
                throw new CmException("INVALID_SERVER_FORMAT", new object[] { server });

            string organization = server.Substring(
                orgStartIndex, serverSeparatorIndex - orgStartIndex);
            // Organizations are normalized, so " Org @host" yields "org".
            return organization.Trim().ToLower();
        }

        /// <summary>
        /// No check for an existing organization; adding to "a@host" with "b" gives "b@a@host".
        /// </summary>
        public static string AddOrganizationToServer(string server, string organization)
        {
            int insertionPoint = GetOrganizationInitialIndex(server);
            return server.Insert(
                insertionPoint, organization + SERVER_SEPARATOR);
        }

        static int GetOrganizationInitialIndex(string server)
        {
            // tcp://
            int startOrgIndex = server.IndexOf("://");
            if (startOrgIndex != -1)
                // We want to start one after '/' character
                return startOrgIndex + 3;

            return 0;
        }

        const char SERVER_SEPARATOR = '@';
    }
}

/*
 * Builds the default server string as "serverName:port" from ServerConf. When a current
 * organization exists, it is appended through ServerOrganizationParser.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Locator
{
    internal class ServerSolver : IGetDefaultServer
    {
        public string GetDefaultServer()
        {
            // With no organization the plain "name:port" string is returned unchanged.
            string organization = OrganizationContext.GetCurrentOrganization();
            if (string.IsNullOrEmpty(organization))
                return GetServer();

            if (string.IsNullOrEmpty(GetServer()))
                return string.Empty;

            return ServerOrganizationParser.AddOrganizationToServer(GetServer(), organization);
        }

        string GetServer()
        {
            long port = GetPort();

            if (mServer == null ||
                ServerConf.Get().GetServerName() != mServerName ||
                mPort != port)
            {
                mPort = port;
                mServer = string.Format("{0}:{1}", ServerConf.Get().GetServerName(), mPort);
            }

            return mServer;
        }

        /// <summary>
        /// The plain port takes precedence over the SSL port. For example, Port 8087 with SslPort
        /// 8088 yields 8087, and with neither configured the port is 0, giving "name:0".
        /// </summary>
        long GetPort()
        {
            PortConf port = ServerConf.Get().Port;
            PortConf sslPort = ServerConf.Get().SslPort;

            if (port != null)
                return port.Number;
            if (sslPort != null)
                return sslPort.Number;

            return 0;
        }

        string mServer;
        string mServerName;
        long mPort = -1;
    }
}

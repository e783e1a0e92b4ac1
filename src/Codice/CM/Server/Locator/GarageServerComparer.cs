/*
 * Decides whether a server string denotes this server. An empty string counts as local. In Cloud1
 * mode, parsed server objects are compared. Otherwise a case-insensitive text match wins, a
 * differing cloud server never matches, and as a last resort the local server id is compared with
 * the id reported for the other server. The local id is cached by server string, and the remote id
 * is fetched through the inherited GetServerId.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Locator
{
    internal class GarageServerComparer : ServerComparer
    {
        internal GarageServerComparer(IGetDefaultServer localServer)
        {
            mLocalServer = localServer;
        }

        public override bool IsSameServer(string server)
        {
            // An empty server argument is taken as "the default one", so it matches without
            // consulting the local server.
            if (string.IsNullOrEmpty(server))
            {
                mLog.DebugFormat("IsSameServer. server is empty");
                return true;
            }

            string localServer = mLocalServer.GetDefaultServer();

            // With no local server name there is nothing to compare against, so any non-empty
            // server is considered different.
            if (string.IsNullOrEmpty(localServer))
            {
                mLog.DebugFormat("IsSameServer. local server is empty");
                return false;
            }

            // Cloud1 decides only by parsed-server equality; no id lookup or text comparison
            // happens in this mode.
            if (ServerConf.Get().IsCloud1())
                return ServiceLocator.GetBuildPlasticServer().FromString(server).EqualsTo(
                    ServiceLocator.GetBuildPlasticServer().FromString(localServer));

            if (localServer.Equals(server, System.StringComparison.CurrentCultureIgnoreCase))
                return true;

            PlasticPipe.PlasticServer plasticServer =
                ServiceLocator.GetBuildPlasticServer().FromString(server);

            // Reached only when the strings differ, so a cloud target can never equal a non-Cloud1
            // local server and the costly id comparison is skipped.
            if (plasticServer.IsCloud)
                return false;

            System.Guid localId = GetLocalServerId(localServer);
            System.Guid otherId = GetServerId(server);

            mLog.DebugFormat(
                "IsSameServer. Comparing servers local: {0}:{1} with {2}:{3}",
                localServer, localId.ToString(), server, otherId.ToString());

            return otherId.Equals(localId);
        }

        /// <summary>
        /// On a cache miss, takes the id from ServerId.GetServerId, which depends on the current
        /// organization, and stores it under the local server string. Later calls with that string
        /// return the cached id.
        /// </summary>
        System.Guid GetLocalServerId(string localServer)
        {
            object _serverId = GetServerIdFromCache(localServer);
            if (_serverId != null)
                return (System.Guid)_serverId;

            System.Guid id = ServerId.GetServerId();
            AddServerToCache(localServer, id);

            return id;
        }

        /// <summary>
        /// Builds the PlasticServer from the text and asks the locator for its remote "InfoHandler"
        /// service.
        /// </summary>
        protected override IInfoHandler GetInfoHandler(string server)
        {
            PlasticPipe.PlasticServer plasticServer =
                ServiceLocator.GetBuildPlasticServer().FromString(server);

            return (IInfoHandler)ServiceLocator.GetRemoteService(
                plasticServer, typeof(IInfoHandler), "InfoHandler");
        }

        IGetDefaultServer mLocalServer;
    }
}

/*
 * Process-wide instance that answers server identity questions through two providers supplied by
 * Init. Get creates the instance on first use. Before Init, IsSameServer returns false and
 * AreSameServer compares names ordinally ignoring case, so "Srv" matches "srv". GetServerId
 * returns a new random Guid on each call. GetDefaultServer has no fallback and relies on Init
 * having supplied its provider.
 */
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Resolves server identities and the default server
    /// </summary>
    public class ServerLocator
    {
        public void Init(IIsSameServer srv, IGetDefaultServer def)
        {
            mIsSameServer = srv;
            mDefaultServer = def;
        }

        public static ServerLocator Get()
        {
            if (mInstance == null)
                mInstance = new ServerLocator();

            return mInstance;
        }

        public bool IsSameServer(string server)
        {
            if (mIsSameServer == null)
                return false;

            return mIsSameServer.IsSameServer(server);
        }

        public bool AreSameServer(string serverA, string serverB)
        {
            if (mIsSameServer == null)
                return serverA.Equals(serverB, StringComparison.OrdinalIgnoreCase);

            return mIsSameServer.AreSameServer(serverA, serverB);
        }

        public Guid GetServerId(string server)
        {
            if (mIsSameServer == null)
                return Guid.NewGuid();

            return mIsSameServer.GetServerId(server);
        }

        public string GetDefaultServer()
        {
            return mDefaultServer.GetDefaultServer();
        }

        static ServerLocator mInstance;
        IIsSameServer mIsSameServer;
        IGetDefaultServer mDefaultServer;
    }
}

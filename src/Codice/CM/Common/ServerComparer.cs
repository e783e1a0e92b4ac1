/*
 * Decides whether two server specifications reach the same server instance by comparing instance
 * GUIDs. GetServerId asks the subclass's info handler for a server's GUID under a call context
 * switched to that server's organization. Each answer goes into a case-insensitive cache guarded
 * by a reader-writer lock, and a failed lookup is stored as Guid.Empty. AreSameServer fetches both
 * ids first and then checks availability, which reads only that cache.
 */
using Codice.LogWrapper;
using System;
using System.Collections;
using System.Threading;
using Codice.CM.Interfaces;

namespace Codice.CM.Common
{
    public abstract class ServerComparer : IIsSameServer
    {
        public abstract bool IsSameServer(string server);

        protected abstract IInfoHandler GetInfoHandler(string server);

        public bool AreSameServer(string serverA, string serverB)
        {
            // Names equal ignoring case match without any lookup; two nulls also return true here.
            if (string.Equals(serverA, serverB, StringComparison.OrdinalIgnoreCase))
                return true;

            // A null or empty name on either side is treated as matching any server.
            if (string.IsNullOrEmpty(serverA))
            {
                mLog.DebugFormat("IsSameServer. serverA is empty");
                return true;
            }

            if (string.IsNullOrEmpty(serverB))
            {
                mLog.DebugFormat("IsSameServer. serverB is empty");
                return true;
            }

            // Both ids are fetched before the availability checks because IsServerAvailable only
            // reads the cache that GetServerId fills.
            Guid serverAInstanceId = GetServerId(serverA);
            Guid serverBInstanceId = GetServerId(serverB);

            // Failed lookups are cached as Guid.Empty, so without these checks two unreachable
            // servers would compare equal.
            if (!IsServerAvailable(serverA))
                return false;

            if (!IsServerAvailable(serverB))
                return false;

            mLog.DebugFormat("AreSameServer. Comparing servers {0}:{1} with {2}:{3}",
                serverA, serverAInstanceId.ToString(), serverB, serverBInstanceId.ToString());

            return serverAInstanceId.Equals(serverBInstanceId);
        }

        public Guid GetServerId(string server)
        {
            // A cache hit, including a cached Guid.Empty from an earlier failure, returns without
            // contacting the server again.
            object cachedInstance = GetServerIdFromCache(server);

            if (cachedInstance != null)
                return (Guid)cachedInstance;

            CmCallContext savedCallContext = CmCallContext.Current.Get();

            // NOTE: sometimes CallContext uninitialized crashes with nullpointerexception
            if (savedCallContext == null)
            {
                // Sets the current context with null credentials and reads it again, so there is a
                // context to save and restore.
                CmCallContext.Current.SetCredentials(null);
                savedCallContext = CmCallContext.Current.Get();
            }

            try
            {
                // Runs the query under a cloned context carrying the server's organization, e.g.
                // "acme" for "ACME@host:8087", with no current transaction.
                CmCallContext.Current.CloneAndSetCallContext(
                    ServerOrganizationParser.GetOrganizationFromServer(server));
                CmCallContext.Current.CleanCurrentTransaction();

                IInfoHandler info = GetInfoHandler(server);

                cachedInstance = info.GetServerInstanceId();
                AddServerToCache(server, cachedInstance);

                return (Guid)cachedInstance;
            }
            catch
            {
                // Any exception is treated as the server being unavailable.
                mLog.DebugFormat("Server {0} is not available, " +
                    "adding it to the cache with Guid.Empty to mark it as unavailable", server);

                AddServerToCache(server, Guid.Empty);
                return Guid.Empty;
            }
            finally
            {
                // Restores the caller's context whether the query succeeded or threw.
                CmCallContext.Current.Set(savedCallContext);
            }
        }

        bool IsServerAvailable(string server)
        {
            object cachedInstance = GetServerIdFromCache(server);

            if (cachedInstance != null)
            {
                // A missing entry and a cached Guid.Empty both mean unavailable.
                if (!Guid.Empty.Equals(cachedInstance))
                    return true;
            }

            return false;
        }

        public void AddServerToCache(string server, object id)
        {
            mLockServersCache.AcquireWriterLock(Timeout.Infinite);

            try
            {
                // Replaces an existing value instead of calling Hashtable.Add, which throws on a
                // duplicate key.
                if (mServerIdCache.Contains(server))
                {
                    mServerIdCache[server] = id;
                    return;
                }

                mServerIdCache.Add(server, id);
            }
            finally
            {
                mLockServersCache.ReleaseWriterLock();
            }
        }

        protected object GetServerIdFromCache(string server)
        {
            mLockServersCache.AcquireReaderLock(Timeout.Infinite);

            try
            {
                // Hashtable returns null for a missing key, which callers read as not cached.
                return mServerIdCache[server];
            }
            finally
            {
                mLockServersCache.ReleaseReaderLock();
            }
        }

        protected static readonly ILog mLog = LogManager.GetLogger("ServerComparer");

        /// <summary>
        /// Keys compare ignoring case under the current culture, so "Host:8087" and "host:8087"
        /// share one entry.
        /// </summary>
        Hashtable mServerIdCache = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
        ReaderWriterLock mLockServersCache = new ReaderWriterLock();
    }
}

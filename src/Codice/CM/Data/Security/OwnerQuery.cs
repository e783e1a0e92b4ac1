/*
 * Reads owners as SEIDs. A fidowner id is fetched with a scalar query, then resolved through
 * SeidReader and the seid cache of the matching scope. Repository and repository-server owners
 * come from the repositories database, and a repository object's owner from its own repository
 * database. A missing row or a null owner yields null. The server owner is memoized in
 * RepServerOwner.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    internal class OwnerQuery : IOwnerQuery
    {
        internal OwnerQuery(
            DataConnection dataConn,
            SeidCache repositoriesSeidCache,
            RepositorySeidCache repositorySeidCache,
            RepServerOwner repServerOwner)
        {
            mDataConn = dataConn;
            mRepositoriesSeidCache = repositoriesSeidCache;
            mRepositorySeidCache = repositorySeidCache;
            mRepServerOwner = repServerOwner;
        }

        public SEID GetRepositoryOwner(RepId repId)
        {
            // The repository row is matched by iobjid using the string form of repId.
            string query = string.Format(
                "SELECT fidowner FROM repository WHERE iobjid = {0}", repId);

            return GetRepositoryServerObjectFromQuery(
                query,
                mRepositoriesSeidCache);
        }

        public SEID GetRepObjectOwner(RepId repId, long objId)
        {
            string query = string.Format(
                "SELECT fidowner FROM object WHERE iobjid = {0}", objId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                object obj = ObjectManager.CheckNull(mDataConn.ExecuteScalar(conn, query));
                // No row, or a null fidowner, ends the lookup with null rather than an exception.
                if (obj == null) return null;

                long seidId = System.Convert.ToInt64(obj);
                // The id is resolved on the same connection, with this repository's seid cache.
                return SeidReader.GetSeidFromId(
                    mDataConn,
                    conn,
                    mRepositorySeidCache.GetCache(repId),
                    seidId);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        public SEID GetRepositoryServerOwner()
        {
            // A memoized owner skips the database entirely.
            SEID result = mRepServerOwner.Get();
            if (result != null)
                return result;

            // databaseinfo is read at the fixed row iobjid = 1, the same row OwnerStore updates.
            string query =
                "SELECT fidowner FROM databaseinfo WHERE iobjid = 1";
            result = GetRepositoryServerObjectFromQuery(query,
                mRepositoriesSeidCache);

            // The result is memoized even when null; RepServerOwner treats null as not loaded, so
            // a null owner is queried again on the next call.
            mRepServerOwner.Set(result);
            return result;
        }

        SEID GetRepositoryServerObjectFromQuery(string query, SeidCache repositoriesSeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                object obj = ObjectManager.CheckNull(mDataConn.ExecuteScalar(conn, query));
                if (obj == null) return null;

                long seidId = System.Convert.ToInt64(obj);
                return SeidReader.GetSeidFromId(mDataConn, conn,
                    repositoriesSeidCache, seidId);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        DataConnection mDataConn;
        SeidCache mRepositoriesSeidCache;
        RepositorySeidCache mRepositorySeidCache;
        readonly RepServerOwner mRepServerOwner;
    }
}

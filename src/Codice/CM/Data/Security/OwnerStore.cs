/*
 * Writes owners. Each setter turns the SEID into a seid id, creating the seid if needed with
 * DontForce. It then updates the fidowner column of the owner's row, refreshes the caches holding
 * that owner, and returns the seid id. Server and repository owners live in the repositories
 * database and seid table; repository-object owners live in their repository's database. Cache
 * updates follow the UPDATE inside the try, so a failing statement leaves the caches unchanged.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    internal class OwnerStore : IOwnerStore
    {
        internal OwnerStore(
            DataConnection dataConn,
            SeidStore seidCreator,
            SeidCache repositoriesSeidCache,
            RepServerOwner repServerOwner)
        {
            mDataConn = dataConn;
            mSeidCreator = seidCreator;
            mRepositoriesSeidCache = repositoriesSeidCache;
            mRepServerOwner = repServerOwner;
        }

        public long SetRepositoryServerOwner(SEID owner)
        {
            // The seid is resolved before the connection is taken, so creating it does not happen
            // inside this connection's scope.
            long seidId = mSeidCreator.GetOrCreateRepositoriesSeid(owner,
                mRepositoriesSeidCache, UserCreationControl.Active.DontForce);

            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                string query = string.Format(
                    "UPDATE databaseinfo SET fidowner = {0} WHERE iobjid = 1",
                    seidId);

                mDataConn.ExecuteNonQuery(conn, query);

                // Registers the id-to-SEID pair, so later reads of this fidowner resolve from the
                // cache.
                mRepositoriesSeidCache.SetSeid(seidId, owner);

                // Updates both the memoized value and any backing IRepServerOwnerCache.
                mRepServerOwner.Set(owner);

                return seidId;
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        public long SetRepositoryOwner(RepId repId, SEID owner)
        {
            long seidId = mSeidCreator.GetOrCreateRepositoriesSeid(owner,
                mRepositoriesSeidCache, UserCreationControl.Active.DontForce);

            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                string query = string.Format(
                    "UPDATE repository SET fidowner = {0} " +
                    "WHERE iobjid = {1} and imoduleid = {2}",
                    seidId, repId.Id, repId.ModuleId);

                mDataConn.ExecuteNonQuery(conn, query);

                // The repository list cache is updated too, so readers of repositories see the new
                // owner.
                RepositoryCache.Get().UpdateOwner(repId, owner);
                mRepositoriesSeidCache.SetSeid(seidId, owner);

                return seidId;
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        public long SetRepObjectOwner(RepId repId, long objId, SEID owner)
        {
            long seidId = mSeidCreator.GetOrCreateSeid(repId, owner,
                UserCreationControl.Active.DontForce);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string query = string.Format(
                    "UPDATE object SET fidowner = {0} WHERE iobjid = {1}",
                    seidId, objId);

                mDataConn.ExecuteNonQuery(conn, query);

                // With the Cloud1 configuration the local tree cache is not refreshed; only the
                // database row changes.
                if (ServerConf.Get().IsCloud1()) return seidId;
                // Keeps the repository's local tree cache in step with the database, passing both
                // the SEID and its id for the revision.
                Codice.CM.Data.TreeReader.Cache.Local.TreeLocalCache.Get(
                    mDataConn.Config, repId).UpdateRevisionOwner(
                        objId, owner, seidId);
                return seidId;
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        internal void CleanRepServerOwnerCacheForTesting()
        {
            // Clearing to null makes the next Get reload from the backing cache or, through
            // OwnerQuery, from the database.
            mRepServerOwner.Set(null);
        }

        DataConnection mDataConn;
        SeidStore mSeidCreator;
        SeidCache mRepositoriesSeidCache;
        RepServerOwner mRepServerOwner;
    }
}

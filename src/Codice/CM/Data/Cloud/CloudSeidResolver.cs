/*
 * Wraps a SeidResolver bound to one repository's connection. The constructor takes a repository
 * connection from the DataConnection and that repository's SEID cache. Lookups are forwarded to
 * the inner resolver. CloseDatabaseConnection gives the connection back, so it belongs after the
 * last lookup.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Cloud;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Security;
using Codice.CM.Server.Replication;
using System.Data.Common;

namespace Codice.CM.Data.Cloud
{
    public class CloudSeidResolver : ICloudSeidResolver, ISeidResolver
    {
        internal CloudSeidResolver(RepId repId, DataConnection dataConn, RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConn;
            mCmConn = mDataConn.GetRepositoryConnection(repId);

            mResolver = new SeidResolver(repositorySeidCache.GetCache(repId), dataConn, mCmConn);
        }

        void ICloudSeidResolver.CloseDatabaseConnection()
        {
            // Lookups that miss the cache read through mCmConn, so release it only when no more
            // lookups will follow.
            mDataConn.ReleaseConnection(mCmConn);
        }

        SEID ISeidResolver.GetSeid(long seidId)
        {
            return mResolver.GetSeid(seidId);
        }

        long ISeidResolver.GetSeidId(SEID seid)
        {
            return mResolver.GetSeidId(seid);
        }

        DataConnection mDataConn;
        CmConnection mCmConn;
        ISeidResolver mResolver;
    }
}

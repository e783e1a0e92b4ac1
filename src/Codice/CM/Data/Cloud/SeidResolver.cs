/*
 * Resolves SEIDs to their numeric ids and back. Each direction looks in the shared SeidCache
 * first, then falls back to a SeidReader query over the given connections, which also receives the
 * cache. When neither source answers, both directions throw, so callers never get a null SEID or
 * an id of -1.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Server.Cloud;
using Codice.CM.Common.Replication;

namespace Codice.CM.Data.Cloud
{
    internal class SeidResolver : ISeidResolver
    {
        internal SeidResolver(SeidCache repositorySeidCache, DataConnection dataConn, CmConnection cmConn)
        {
            mDataConn = dataConn;
            mCache = repositorySeidCache;
            mCmConn = cmConn;
        }

        SEID ISeidResolver.GetSeid(long seidId)
        {
            SEID result = mCache.GetSeid(seidId);
            if (result != null)
                return result;

            result = SeidReader.GetSeidFromId(mDataConn, mCmConn, mCache, seidId);
            if (result != null)
                return result;

            throw new Exception("The SEID couldn't be resolved for seid id " + seidId);
        }

        long ISeidResolver.GetSeidId(SEID seid)
        {
            long result = mCache.GetSeidId(seid);
            // -1 is the cache's miss value; any other id, including 0, is returned as found.
            if (result != -1L)
                return result;

            result = SeidReader.GetSeidId(mDataConn, mCmConn, mCache, seid);
            if (result != -1L)
                return result;

            // Only the SEID's Data and IsGroup go into the message, to identify which lookup
            // failed.
            throw new Exception(string.Format(
                "The seid id couldn't be resolved for SEID (data:{0}, group:{1})",
                seid.Data, seid.IsGroup));
        }

        readonly DataConnection mDataConn;
        readonly SeidCache mCache;
        readonly CmConnection mCmConn;
    }
}

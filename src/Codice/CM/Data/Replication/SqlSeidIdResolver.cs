/*
 * Turns SEIDs into numeric ids for a repository by delegating to SqlReplicatorReader with a
 * RepositorySeidCache. It is the reverse of the mapping SqlReplicatorQuery.GetSeidsFromIds does.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;
using Codice.CM.Data.Security;
using Codice.CM.Server.Serialization.Replication;
using ServerSeid = Codice.CM.Common.SEID;

namespace Codice.CM.Data.Replication
{
    internal class SqlSeidIdResolver : ISeidIdResolver
    {
        internal SqlSeidIdResolver(
            SqlReplicatorReader reader,
            RepositorySeidCache repositorySeidCache)
        {
            mReader = reader;
            mRepositorySeidCache = repositorySeidCache;
        }

        List<long> ISeidIdResolver.ResolveSeidIds(
            RepId repId,
            List<ServerSeid> seids
        )
        {
            // No lookup logic lives here; the reader and cache given to the constructor do all the
            // work.
            return mReader.ResolveSeidIds(repId, seids, mRepositorySeidCache);
        }

        SqlReplicatorReader mReader;
        RepositorySeidCache mRepositorySeidCache;
    }
}

/*
 * Serializable description of a replication source: an id, a server, a repository name and a GUID.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationSourceInfo
    {
        public long Id;

        public string Server;
        public string RepositoryName;

        public Guid GUID;
    }
}

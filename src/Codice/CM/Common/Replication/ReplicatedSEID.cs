/*
 * Serializable flat copy of a SEID that keeps its data and group flag next to an id and a name.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedSEID
    {
        public string data;
        public bool bIsGroup;

        public long Id;
        public string name;

        public ReplicatedSEID(long id, SEID seid, string name)
        {
            // The SEID's data and group flag are copied into plain fields.
            data = seid.Data;
            Id = id;
            bIsGroup = seid.IsGroup;

            this.name = name;
        }
    }
}

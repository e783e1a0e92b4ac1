/*
 * Serializable replication settings and result holders: changeset bounds where -1 means unset, ACL
 * and package flags, pending incoming and outgoing changesets, and branch heads.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationParameters
    {
        public long[] MissingCs;

        public long BaseChangeset = -1;
        public long StartChangeset = -1;
        public long EndChangeset = -1;

        public bool FetchAcls = false;
        public bool CreatePackage = false;

        public bool IsPartialReplicationPackage()
        {
            // True only when a package is being built with a start or end bound; for example
            // CreatePackage true, StartChangeset -1 and EndChangeset 40 gives true.
            return CreatePackage && (StartChangeset >= 0 || (EndChangeset >= 0));
        }
    }

    [Serializable]
    public class PendingChangesets
    {
        public ChangesetInfo[] Incoming;
        public ChangesetInfo[] Outgoing;
    }

    [Serializable]
    public class BranchesHeadsData
    {
        public System.Collections.Generic.IList<BranchHead> Heads;
    }
}

/*
 * Serializable records for replication: a changeset info extended with its parent's GUID, one
 * branch's changesets together with merge links and a parent changeset, and a pair of object and
 * parent ids.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicatedChangesetInfo : ChangesetInfo
    {
        public Guid ParentGUID;
    }

    [Serializable]
    public class ReplicatedBranchChangesets
    {
        public ReplicatedChangesetInfo[] ChangesetsOnBranch;
        public MergeLink[] MergeLinks;

        public ReplicatedChangesetInfo ParentChangeset;
    }

    [Serializable]
    public class ReplicatedChildLink
    {
        public long ObjectId;
        public long ParentId;

        public ReplicatedChildLink()
        {
        }
    }
}

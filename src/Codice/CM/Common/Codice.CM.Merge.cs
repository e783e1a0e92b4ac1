/*
 * Groups the serializable inputs for check-in and merge: the pending merge links, comment and
 * changeset ids that each operation carries.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
    [Serializable]
    public class TryCheckinSource
    {
        public SerializedPendingMergeLinks pendingMergeLinks;
        public long loadedChangesetId;
        public string comment;
        public bool bCheckChanged;
    }

    [Serializable]
    public class CheckinSource
    {
        /// <summary>
        /// Both ids default to -1, as does ancestorCsetId in MergeSource, while srcCsetId and
        /// dstCsetId start at 0.
        /// </summary>
        public long parentCset = -1L;
        public long newCsetId = -1L;
        public SerializedPendingMergeLinks pendingMergeLinks;
        public string comment;
        /// <summary>
        /// UTC time as unsigned ticks, the same form RepObjectInfo keeps its timestamp in.
        /// </summary>
        public ulong utcTimeTicks;
    }

    [Serializable]
    public class MergeSource
    {
        public MergeOptions mergeOptions;
        public RepositoryInfo repInfo;
        public long ancestorCsetId = -1L;
        public long srcCsetId;
        public long dstCsetId;
        public long dstBrId;
        public SerializedPendingMergeLinks pendingMergeLinks;
        public SerializedTreeChangedNode wkChanges;
        public MergeConflictArray PreviousSolvedConflicts;
    }
}

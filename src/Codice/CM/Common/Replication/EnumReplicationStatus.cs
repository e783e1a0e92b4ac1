/*
 * Replication progress stages with explicit values: fetch stages from 0 to 17, push stages from 20
 * to 37, then 38 and 39, and end states from 50 to 52.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable()]
    public enum EnumReplicationStatus
    {
        OperationStartingFetch = 0,
        CalculatingInitialChangeset = 1,
        FetchingRevisions = 2,
        /// <summary>
        /// Values 3 and 10 are unused in the fetch range, so the numbering jumps from 2 to 4 and
        /// later from 9 to 11.
        /// </summary>
        FetchingBranches = 4,
        FetchingItems = 5,
        FetchingLabels = 6,
        FetchingLinks = 7,
        FetchingChildren = 8,
        FetchingChangeSets = 9,
        FetchingMoveRealizations = 11,
        FetchingReviews = 12,
        FetchingAttributes = 13,
        FetchingACLs = 14,
        FetchingReferences = 15,
        FetchingSEIDs = 16,
        FetchingFinished = 17,
        OperationStartingPush = 20,
        ReconcilingObjects = 21,
        PushingReferences = 22,
        ReconcilingACLs = 23,
        PushingBranches = 24,
        PushingItems = 25,
        PushingLinks = 26,
        PushingLabels = 27,
        PushingAttributes = 28,
        ProcessingBranches = 29,
        PushingChangeSets = 30,
        PushingRevisions = 31,
        /// <summary>
        /// Values 32 and 35 are unused in the push range.
        /// </summary>
        PushingMoveRealizations = 33,
        PushingChildren = 34,
        PushingACLs = 36,
        PushingFinished = 37,
        IntroducingData = 38,
        DataWritten = 39,
        OperationAbandoned = 50,
        Error = 51,
        OperationFinished = 52
    }
}

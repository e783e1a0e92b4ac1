/*
 * Serializable progress report for a replication run: a status value, a progress counter, any
 * error that was caught, and counts of each kind of object created, plus lists of created branches
 * and messages.
 */
using System;
using System.Collections;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationStatus
    {
        [Serializable]
        public enum RequestSource : short
        {
            Server = 0,
            Client = 1
        }

        public EnumReplicationStatus Status;

        public long Progress = 0;

        public Exception ErrorException = null;

        public ReplicatedDataInfo Info;
    }

    [Serializable]
    public class ReplicatedDataInfo
    {
        public long CreatedRevs = 0;
        public IList CreatedBranches = null;
        public long CreatedLinkReals = 0;
        public long CreatedMoveReals = 0;
        public long CreatedLinks = 0;
        public long CreatedRevisionMerges = 0;
        public long CreatedItems = 0;
        public long CreatedLabels = 0;
        public long CreatedLabelReals = 0;
        public long CreatedChangesets = 0;
        public long CreatedAttributes = 0;
        public long CreatedAttributeReals = 0;
        public long CreatedReviewComments = 0;
        public long CreatedReviews = 0;
        public long CreatedACLs = 0;
        /// <summary>
        /// Messages and CreatedBranches stay null until something assigns them.
        /// </summary>
        public IList Messages = null;
    }
}

/*
 * Tracks changesets during replication in three roles: complete, already read, and only referenced
 * by id. Complete changesets are indexed both by ChangesetId and by object Id. Once a ChangesetId
 * is complete, later read or referenced registrations of it are ignored. The pending list holds
 * referenced ids not yet read, and the read list holds referenced ids already read. The date range
 * spans the UTC timestamps of the complete changesets.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    internal class ReplicatorChangesets
    {
        /// <summary>
        /// Duplicates are detected by ChangesetId only. A new ChangesetId whose object Id is
        /// already stored makes the second Add throw ArgumentException. Entries already in the read
        /// or referenced sets are not removed.
        /// </summary>
        internal void AddCompleteChangeset(ChangesetInfo csetInfo)
        {
            if (mCompletedCsets.ContainsKey(csetInfo.ChangesetId))
                return;

            mCompletedCsetsByObjId.Add(csetInfo.Id, csetInfo);
            mCompletedCsets.Add(csetInfo.ChangesetId, csetInfo);
        }

        /// <summary>
        /// Null is accepted and ignored, as are changesets already complete or already read. The
        /// first instance read for an id is the one kept.
        /// </summary>
        internal void AddReadChangeset(ChangesetInfo csetInfo)
        {
            if (csetInfo == null)
                return;

            if (mCompletedCsets.ContainsKey(csetInfo.ChangesetId))
                return;

            if (mAlreadyReadChangesets.ContainsKey(csetInfo.ChangesetId))
                return;

            mAlreadyReadChangesets.Add(csetInfo.ChangesetId, csetInfo);
        }

        /// <summary>
        /// mReferencedChangesets is used as a set whose values are null.
        /// </summary>
        internal void AddReferencedChangeset(long csetId)
        {
            if (mCompletedCsets.ContainsKey(csetId))
                return;

            if (mReferencedChangesets.ContainsKey(csetId))
                return;

            mReferencedChangesets.Add(csetId, null);
        }

        /// <summary>
        /// Returns ids that were referenced but not yet read, in the referenced set's enumeration
        /// order. Read changesets that were never referenced are left out.
        /// </summary>
        internal List<long> GetPendingToReadChangesetIds()
        {
            List<long> result = new List<long>();

            foreach (long referencedCset in mReferencedChangesets.Keys)
            {
                if (!mAlreadyReadChangesets.ContainsKey(referencedCset))
                    result.Add(referencedCset);
            }

            return result;
        }

        /// <summary>
        /// Covers the rest of the referenced ids that GetPendingToReadChangesetIds leaves out: only
        /// changesets that are both referenced and read.
        /// </summary>
        internal List<ChangesetInfo> GetAlreadyReadChangesets()
        {
            List<ChangesetInfo> result = new List<ChangesetInfo>();

            foreach (long referencedCset in mReferencedChangesets.Keys)
            {
                if (mAlreadyReadChangesets.ContainsKey(referencedCset))
                    result.Add(mAlreadyReadChangesets[referencedCset]);
            }

            return result;
        }

        internal ChangesetInfo GetCompleteChangeset(long csetId)
        {
            ChangesetInfo csetInfo;

            if (!mCompletedCsets.TryGetValue(csetId, out csetInfo))
                return null;

            return csetInfo;
        }

        internal List<ChangesetInfo> GetCompleteChangesets()
        {
            return new List<ChangesetInfo>(mCompletedCsets.Values);
        }

        /// <summary>
        /// Removes the changeset from both indexes so IsReplicatedAsComplete stops reporting it. An
        /// unknown id is a no-op.
        /// </summary>
        internal void RemoveCompleteChangeset(long csetId)
        {
            if (!mCompletedCsets.ContainsKey(csetId))
                return;

            ChangesetInfo cset = mCompletedCsets[csetId];
            mCompletedCsets.Remove(csetId);
            mCompletedCsetsByObjId.Remove(cset.Id);
        }

        /// <summary>
        /// Returns the earliest UtcTimeStamp among complete changesets; for example, 09:00, 11:00
        /// and 10:00 give 09:00. With no complete changesets, it returns the current time from
        /// SystemDateTime.
        /// </summary>
        internal DateTime GetStartDate()
        {
            if (mCompletedCsets.Count == 0)
                return SystemDateTime.GetDateTime();

            DateTime result = DateTime.MaxValue;

            foreach (ChangesetInfo csetInfo in mCompletedCsets.Values)
            {
                DateTime timeStamp = csetInfo.UtcTimeStamp;

                if (timeStamp >= result)
                    continue;

                result = timeStamp;
            }

            return result;
        }

        /// <summary>
        /// Returns the latest UtcTimeStamp among complete changesets (11:00 for the example above).
        /// With none, it returns SystemDateTime.MaxValue, so an empty set gives a range from now to
        /// the maximum.
        /// </summary>
        internal DateTime GetEndDate()
        {
            if (mCompletedCsets.Count == 0)
                return SystemDateTime.MaxValue;

            DateTime result = SystemDateTime.MinValue;

            foreach (ChangesetInfo csetInfo in mCompletedCsets.Values)
            {
                DateTime timeStamp = csetInfo.UtcTimeStamp;

                if (timeStamp <= result)
                    continue;

                result = timeStamp;
            }

            return result;
        }

        /// <summary>
        /// Looks the changeset up by object Id, not by ChangesetId.
        /// </summary>
        internal bool IsReplicatedAsComplete(long iobjid)
        {
            return mCompletedCsetsByObjId.ContainsKey(iobjid);
        }

        Dictionary<long, ChangesetInfo> mCompletedCsets = new Dictionary<long, ChangesetInfo>();
        Dictionary<long, ChangesetInfo> mCompletedCsetsByObjId = new Dictionary<long, ChangesetInfo>();
        Dictionary<long, object> mReferencedChangesets = new Dictionary<long, object>();
        Dictionary<long, ChangesetInfo> mAlreadyReadChangesets = new Dictionary<long, ChangesetInfo>();
    }
}

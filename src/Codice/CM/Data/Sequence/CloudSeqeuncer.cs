/*
 * Computes the next free identifiers for repository-wide and per-repository sequences by reading
 * the current extremes directly from the database. CloudDbSequenceReader runs one aggregate query
 * per sequence on a connection it borrows and releases in a finally block. For per-repository
 * values it merges the result with the latest stored sequence snapshot, then returns the next
 * value. CloudSequencer implements ISequencer by forwarding each request to an
 * ICloudSequenceStatus and passing the reader along with every call. Object, ACL, changeset and
 * branch entry ids count upward from the largest value found, while shelve ids count downward
 * below the smallest changeset id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

using Log = Codice.LogWrapper.LogManager;

namespace Codice.CM.Data.Sequence
{
    /// <summary>
    /// Each method opens its own connection and reads the value fresh, so the result reflects the
    /// database at the moment of the call.
    /// </summary>
    internal class CloudDbSequenceReader : IDbSequenceReader
    {
        internal CloudDbSequenceReader(DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        public int GetRepositoriesObjId()
        {
            // These five tables are searched together, and the outer MAX picks the highest id
            // found in any of them, so the returned id is above every existing id in all five.
            const string MAX_REPOSITORIES_OBJID_QUERY =
                "SELECT MAX(id) " +
                " FROM (" +
                "        SELECT max(iobjid) as id FROM repository" +
                "        UNION ALL" +
                "        SELECT max(iaclentryid) as id FROM aclentry" +
                "        UNION ALL" +
                "        SELECT max(iaclentryid) as id FROM aclinhentry" +
                "        UNION ALL" +
                "        SELECT max(iseidid) as id FROM seid" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM triggeraction" +
                "       ) ids";
            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                // If all five tables are empty, every inner max is NULL, the default -1 is used,
                // and the first id is 0. If the largest id in any table is 55, the result is 56.
                return GetSequenceValue(conn, MAX_REPOSITORIES_OBJID_QUERY, -1) + 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositoriesAclId()
        {
            const string MAX_ACL_OBJID_QUERY =
                "SELECT max(iaclid) FROM acl";

            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                // The default here is 0, so an empty acl table yields 1 as the first ACL id; a
                // largest existing id of 7 yields 8.
                return GetSequenceValue(conn, MAX_ACL_OBJID_QUERY, 0) + 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositoryObjId(RepId repId)
        {
            const string MAX_OBJID_QUERY =
                "SELECT MAX(id) " +
                " FROM (" +
                "        SELECT max(iobjid) as id FROM object" +
                "        UNION ALL" +
                "        SELECT max(iaclentryid) as id FROM aclentry" +
                "        UNION ALL" +
                "        SELECT max(iaclentryid) as id FROM aclinhentry" +
                "        UNION ALL" +
                "        SELECT max(iseidid) as id FROM seid" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM moverealization" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM revisionmerge" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM replicationsource" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM replicationlog" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM reviewuser" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM reviewprogress" +
                "        UNION ALL" +
                "        SELECT max(iobjid) as id FROM reviewprogressdetail" +
                "       ) ids";

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // The snapshot holds sequence values recorded earlier for this repository. Taking
                // the larger of the snapshot and the live maximum stops ids from falling back to
                // values that no longer appear in the tables. Example: live max 40 and snapshot
                // ObjId 70 give 71.
                RepositorySequenceSnapshot snapshot =
                    RepositorySequenceSnapshotReader.GetLastSequenceSnapshot(conn, mDataConn);

                int maxObjid = GetSequenceValue(conn, MAX_OBJID_QUERY, -1);

                if (snapshot != null)
                    maxObjid = Math.Max((int)snapshot.ObjId, maxObjid);

                return maxObjid + 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositoryAclId(RepId repId)
        {
            const string MAX_ACL_OBJID_QUERY =
                "SELECT max(iaclid) FROM acl";

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                RepositorySequenceSnapshot snapshot =
                    RepositorySequenceSnapshotReader.GetLastSequenceSnapshot(conn, mDataConn);

                // Same pattern as object ids: take the live max of the acl table, raise it to the
                // snapshot AclId when a snapshot exists, then add one.
                int maxAclid = GetSequenceValue(conn, MAX_ACL_OBJID_QUERY, -1);

                if (snapshot != null)
                    maxAclid = Math.Max((int)snapshot.AclId, maxAclid);

                return maxAclid + 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositoryChangesetId(RepId repId)
        {
            const string MAX_CHANGESET_ID_QUERY =
                "SELECT max(ichangesetid) FROM changeset";
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                RepositorySequenceSnapshot snapshot =
                    RepositorySequenceSnapshotReader.GetLastSequenceSnapshot(conn, mDataConn);

                // With no changesets and no snapshot the default -1 makes the first changeset id
                // 0.
                int maxChangesetid = GetSequenceValue(conn, MAX_CHANGESET_ID_QUERY, -1);

                if (snapshot != null)
                    maxChangesetid = Math.Max((int)snapshot.CsId, maxChangesetid);

                return maxChangesetid + 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositoryShelveId(RepId repId)
        {
            // Shelve ids share the changeset table but sit below the changesets, so this sequence
            // runs downward from the smallest id. Example: changeset ids 0 to 10 and no shelves
            // give a min of 0 and a next shelve id of -1; an existing shelve at -3 gives -4.
            const string MIN_CHANGESET_ID_QUERY =
                "SELECT min(ichangesetid) FROM changeset";
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                RepositorySequenceSnapshot snapshot =
                    RepositorySequenceSnapshotReader.GetLastSequenceSnapshot(conn, mDataConn);

                int minChangesetid = GetSequenceValue(conn, MIN_CHANGESET_ID_QUERY, -1);

                // Math.Min is used because the snapshot ShId is the lowest value recorded, so the
                // smaller of the two is the one to continue below.
                if (snapshot != null)
                    minChangesetid = Math.Min((int)snapshot.ShId, minChangesetid);

                return minChangesetid - 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        public int GetRepositorySecPathBrEntryId(RepId repId)
        {
            const string MAX_BRENTRY_ID_QUERY =
                "SELECT max(ibranchentryid) FROM securedpathbranchentry";

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                RepositorySequenceSnapshot snapshot =
                    RepositorySequenceSnapshotReader.GetLastSequenceSnapshot(conn, mDataConn);

                int maxSecurityPathBranchEntryId = GetSequenceValue(conn, MAX_BRENTRY_ID_QUERY, -1);

                if (snapshot != null)
                    maxSecurityPathBranchEntryId = Math.Max(
                        (int)snapshot.SecPathBrEntryId,
                        maxSecurityPathBranchEntryId);

                return maxSecurityPathBranchEntryId + 1;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// ExecuteScalar returns null or DBNull when the aggregate finds no rows (for example MAX
        /// on an empty table), and in that case the caller's default is returned. Any other value
        /// is converted to int.
        /// </summary>
        int GetSequenceValue(CmConnection conn, string query, int defaultValue)
        {
            object val = mDataConn.ExecuteScalar(conn, query);
            if (val != null && val != DBNull.Value)
                return Convert.ToInt32(val);

            return defaultValue;
        }

        DataConnection mDataConn;
    }

    /// <summary>
    /// Holds only readonly references and no counters of its own. Each ISequencer call is passed to
    /// the ICloudSequenceStatus together with the reader, so any state for the sequences lives
    /// outside this class.
    /// </summary>
    internal class CloudSequencer : ISequencer
    {
        internal CloudSequencer(
            CloudDbSequenceReader dbSequenceReader,
            ICloudSequenceStatus cloudSequenceStatus)
        {
            mDbSequenceReader = dbSequenceReader;
            mCloudSequenceStatus = cloudSequenceStatus;
        }

        public long GetNextRepositoriesObjectId()
        {
            return mCloudSequenceStatus.GetNextRepositoriesObjectId(mDbSequenceReader);
        }

        public long GetNextRepositoriesAclId()
        {
            return mCloudSequenceStatus.GetNextRepositoriesAclId(mDbSequenceReader);
        }

        public long GetNextChangesetId(RepId repId)
        {
            return mCloudSequenceStatus.GetNextChangesetId(repId, mDbSequenceReader);
        }

        public long GetNextChangesetIds(RepId repId, int count)
        {
            return mCloudSequenceStatus.GetNextChangesetIds(repId, count, mDbSequenceReader);
        }

        public long GetNextRepositoryAclId(RepId repId)
        {
            return mCloudSequenceStatus.GetNextRepositoryAclId(repId, mDbSequenceReader);
        }

        public long GetNextRepositoryAclIds(RepId repId, int count)
        {
            return mCloudSequenceStatus.GetNextRepositoryAclIds(repId, count, mDbSequenceReader);
        }

        public long GetNextRepositoryObjectId(RepId repId)
        {
            return mCloudSequenceStatus.GetNextRepositoryObjectId(repId, mDbSequenceReader);
        }

        public List<long> GetNextRepositoryObjectIds(RepId repId, int count)
        {
            return mCloudSequenceStatus.GetNextRepositoryObjectIds(repId, count, mDbSequenceReader);
        }

        public long GetNextSecurityPathBranchEntryId(RepId repId)
        {
            return mCloudSequenceStatus.GetNextSecurityPathBranchEntryId(repId, mDbSequenceReader);
        }

        public long GetNextShelveId(RepId repId)
        {
            return mCloudSequenceStatus.GetNextShelveId(repId, mDbSequenceReader);
        }

        public RepositorySequenceSnapshot GetRepositorySequenceSnapshot(RepId repId)
        {
            return mCloudSequenceStatus.GetRepositorySequenceSnapshot(repId, mDbSequenceReader);
        }

        public void SetNextChangesetId(RepId repId, long csetId)
        {
            mCloudSequenceStatus.SetNextChangesetId(repId, csetId, mDbSequenceReader);
        }

        readonly CloudDbSequenceReader mDbSequenceReader;
        readonly ICloudSequenceStatus mCloudSequenceStatus;
    }
}

/*
 * Hands out sequence ids from in-memory counters that are seeded from the database. LocalSequencer
 * keeps one RepositoriesSequenceStatus for the repositories database, plus one
 * RepositorySequenceStatus per organization and repository, created on first request. Each status
 * object initializes lazily, under its own lock, on the first call that needs a value: it reads
 * the current maxima and, per repository, the latest stored snapshot. After that it increments or
 * decrements its counters in memory without going back to the database. GetSnapshot exposes the
 * current counters so they can be stored, and Initialize merges stored values back in.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.Utils;

using Codice.LogWrapper;
using Codice.CM.Server;

using Log = Codice.LogWrapper.LogManager;

namespace Codice.CM.Data.Sequence
{
    internal class LocalSequencer : ISequencer
    {
        public long GetNextChangesetId(RepId repId)
        {
            return GetRepositoryStatus(repId).GetChangesetId();
        }

        public long GetNextChangesetIds(RepId repId, int count)
        {
            return GetRepositoryStatus(repId).GetChangesetIds(count);
        }

        public long GetNextShelveId(RepId repId)
        {
            return GetRepositoryStatus(repId).GetShelveId();
        }

        public long GetNextSecurityPathBranchEntryId(RepId repId)
        {
            return GetRepositoryStatus(repId).GetSecPathBrEntryId();
        }

        public void SetNextChangesetId(RepId repId, long csetId)
        {
            GetRepositoryStatus(repId).NotifyChangesetId(csetId);
        }

        public long GetNextRepositoryObjectId(RepId repId)
        {
            return GetRepositoryStatus(repId).GetObjId();
        }

        public List<long> GetNextRepositoryObjectIds(RepId repId, int count)
        {
            return GetRepositoryStatus(repId).GetObjIds(count);
        }

        public long GetNextRepositoryAclId(RepId repId)
        {
            return GetRepositoryStatus(repId).GetAclId();
        }

        public long GetNextRepositoryAclIds(RepId repId, int count)
        {
            return GetRepositoryStatus(repId).GetAclIds(count);
        }

        public long GetNextRepositoriesObjectId()
        {
            return mRepositoriesStatus.GetObjId();
        }

        public long GetNextRepositoriesAclId()
        {
            return mRepositoriesStatus.GetAclId();
        }

        public RepositorySequenceSnapshot GetRepositorySequenceSnapshot(RepId repId)
        {
            return GetRepositoryStatus(repId).GetSnapshot();
        }

        internal LocalSequencer(DataConnection dataConn)
        {
            mRepositoriesStatus = new RepositoriesSequenceStatus(dataConn);
            mDataConn = dataConn;
        }

        /// <summary>
        /// The lookup is keyed first by the current organization and then by repository, so the
        /// same RepId in two organizations gets separate counters. The lock only guards the
        /// dictionaries. Creating a status does not touch the database; that is deferred to its
        /// first id request.
        /// </summary>
        RepositorySequenceStatus GetRepositoryStatus(RepId repId)
        {
            string org = OrganizationContext.GetCurrentOrganization();

            RepositorySequenceStatus status = null;
            lock (mRepAccessLock)
            {
                Dictionary<RepId, RepositorySequenceStatus> repos;
                if (!mRepositoryStatus.TryGetValue (org, out repos)) {
                    repos = new Dictionary<RepId, RepositorySequenceStatus> ();
                    mRepositoryStatus [org] = repos;
                }

                if (!repos.TryGetValue(repId, out status))
                {
                    status = new RepositorySequenceStatus(repId, mDataConn);
                    repos[repId] = status;
                }
            }

            return status;
        }

        /// <summary>
        /// One instance is shared by all organizations, and its Initialize scans every
        /// organization.
        /// </summary>
        SequenceStatus mRepositoriesStatus;

        DataConnection mDataConn;

        object mRepAccessLock = new object();

        Dictionary<string, Dictionary<RepId, RepositorySequenceStatus>> mRepositoryStatus =
            new Dictionary<string, Dictionary<RepId, RepositorySequenceStatus>>();
    }

    /// <summary>
    /// Base class for counters guarded by mSyncLock. Every getter runs Initialize on first use
    /// inside the lock, so concurrent first calls initialize only once and all of them see the
    /// seeded values. Subclasses set mbIsInitialized at the end of Initialize; if Initialize
    /// throws, the flag stays false and the next call tries again.
    /// </summary>
    public abstract class SequenceStatus
    {
        public long GetObjId()
        {
            lock(mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                // Pre-increment: the stored value is the last id handed out, so with mObjId at 9
                // this returns 10.
                return ++mObjId;
            }
        }

        internal List<long> GetObjIds(int count)
        {
            long startId;

            lock(mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                // The block is reserved inside the lock and the list is built outside it, because
                // no other caller can receive ids from the reserved range. Example: mObjId 9 and
                // count 3 give 10, 11, 12 and leave mObjId at 12; count 0 returns an empty list
                // and changes nothing.
                startId = mObjId + 1;

                mObjId += count;
            }

            List<long> result = new List<long>(count);

            for (int i = 0; i < count; i++)
            {
                result.Add(startId++);
            }

            return result;
        }


        public long GetAclId()
        {
            lock (mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                return ++mAclId;
            }
        }

        internal SequenceStatus(DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        /// <summary>
        /// Returns the largest value across the queries and never less than min. A query whose
        /// result is null after ObjectManager.CheckNull counts as min. Passing the current counter
        /// as min therefore means repeated calls can only raise it.
        /// </summary>
        protected long FindMax(
            CmConnection conn,
            string[] queries,
            long min)
        {
            long max = min;

            foreach (string query in queries)
            {
                object objVal = mDataConn.ExecuteScalar(conn, query);
                objVal = ObjectManager.CheckNull(objVal);

                long val = objVal != null ? Convert.ToInt64(objVal) : min;

                max = Math.Max(val, max);
            }

            return max;
        }

        protected bool IsInitialized
        {
            get { return mbIsInitialized; }
        }

        protected abstract void Initialize();

        protected object mSyncLock = new object();

        protected DataConnection mDataConn;

        protected bool mbIsInitialized = false;

        /// <summary>
        /// mObjId starts at -1, so an empty database yields 0 as the first object id. mAclId starts
        /// at 0, and RepositoriesSequenceStatus seeds FindMax with it, so there the first ACL id is
        /// 1.
        /// </summary>
        protected long mObjId = -1;
        protected long mAclId;
    }

    public class RepositoriesSequenceStatus : SequenceStatus
    {
        internal RepositoriesSequenceStatus(DataConnection dataConn)
            : base(dataConn)
        {
        }

        /// <summary>
        /// The flag is set only after every organization has been scanned, so a failure in any of
        /// them leaves the status uninitialized.
        /// </summary>
        protected override void Initialize()
        {
            OrganizationContext.ExecuteActionForAllOrganizations (InitOrganizationRepositories);
            mbIsInitialized = true;
        }

        /// <summary>
        /// The organization argument is not used in the queries. Both FindMax calls pass the
        /// current counters as the floor, so after all organizations have run, mObjId and mAclId
        /// hold the largest values seen in any of them and the next ids are above all of those.
        /// </summary>
        private void InitOrganizationRepositories(string organization) {
            string[] REPOSITORIES_OBJID_QUERIES = new string[]
            {
                "SELECT max(iobjid) FROM repository",
                "SELECT max(iaclentryid) FROM aclentry",
                "SELECT max(iaclentryid) FROM aclinhentry",
                "SELECT max(iseidid) FROM seid",
                "SELECT max(iobjid) FROM triggeraction"
            };

            string[] REPOSITORIES_ACLID_QUERIES = new string[]
            {
                "SELECT max(iaclid) FROM acl",
            };

            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                mObjId = FindMax(conn, REPOSITORIES_OBJID_QUERIES, mObjId);
                mAclId = FindMax(conn, REPOSITORIES_ACLID_QUERIES, mAclId);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }
    }

    /// <summary>
    /// Per-repository counters: besides objects and ACLs, it tracks changesets (counting up),
    /// shelves (counting down below zero) and secured path branch entries. The repository is fixed
    /// at construction and is used for the single connection that Initialize opens.
    /// </summary>
    public class RepositorySequenceStatus : SequenceStatus
    {
        public RepositorySequenceSnapshot GetSnapshot()
        {
            lock(mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                // Copies the last values handed out. ShId is the lowest shelve id so far, not the
                // next one.
                return new RepositorySequenceSnapshot()
                {
                    ObjId = mObjId,
                    AclId = mAclId,
                    CsId = mCsId,
                    ShId = mShId,
                    SecPathBrEntryId = mSecPathBrEntryId
                };
            }
        }

        public long GetChangesetId()
        {
            return GetChangesetIds(1);
        }

        public long GetChangesetIds(int count)
        {
            lock (mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                // Returns the first id of a block of count ids. Example: mCsId 4 and count 3
                // return 5 and move mCsId to 7, reserving 5, 6 and 7. GetChangesetId is the case
                // where count is 1.
                long result = mCsId + 1;

                mCsId += count;

                return result;
            }
        }

        internal long GetAclIds(int count)
        {
            lock (mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                long result = mAclId + 1;

                mAclId += count;

                return result;
            }
        }

        public long GetShelveId()
        {
            lock (mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                // Pre-decrement: with mShId at -1, the first shelve id is -2.
                return --mShId;
            }
        }

        public long GetSecPathBrEntryId()
        {
            lock (mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                return ++mSecPathBrEntryId;
            }
        }

        internal void NotifyChangesetId(long csetId)
        {
            lock (mSyncLock)
            {
                if (!IsInitialized)
                    Initialize();

                // Only moves the counter forward. A changeset id at or below the current value is
                // ignored; a higher one such as 20 makes the next GetChangesetId return 21.
                if (mCsId >= csetId)
                    return;

                mCsId = csetId;
            }
        }

        internal RepositorySequenceStatus(RepId repId, DataConnection dataConn)
            : base (dataConn)
        {
            mRepId = repId;
        }

        protected override void Initialize()
        {
            string[] REP_OBJID_QUERIES = new string[]
            {
                "SELECT max(iobjid) FROM object",
                "SELECT max(iaclentryid) FROM aclentry",
                "SELECT max(iaclentryid) FROM aclinhentry",
                "SELECT max(iseidid) FROM seid",
                "SELECT max(iobjid) FROM moverealization",
                "SELECT max(iobjid) FROM revisiondata",
                "SELECT max(iobjid) FROM revisionmerge",
                "SELECT max(iobjid) FROM replicationsource",
                "SELECT max(iobjid) FROM replicationlog",
                "SELECT max(iobjid) FROM reviewuser",
                "SELECT max(iobjid) FROM reviewprogress",
                "SELECT max(iobjid) FROM reviewprogressdetail"
            };

            string[] REP_ACLID_QUERIES = new string[] 
            { 
                "SELECT max(iaclid) FROM acl" 
            };

            string[] CSID_QUERIES = new string[] 
            { 
                "SELECT max(ichangesetid) FROM changeset" 
            };

            string SHID_QUERY = "SELECT min(ichangesetid) FROM changeset";

            string[] BRENTRYID_QUERIES = new string[] 
            { 
                "SELECT max(ibranchentryid) FROM securedpathbranchentry"
            };

            RepositorySequenceSnapshot snapshot = null;

            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);
            try
            {
                // Every ascending sequence uses -1 as its floor, so a repository with no rows
                // starts objects, ACLs, changesets and branch entries at 0.
                mObjId = FindMax(conn, REP_OBJID_QUERIES, -1);
                mAclId = FindMax(conn, REP_ACLID_QUERIES, -1);

                mCsId = FindMax(conn, CSID_QUERIES, -1);
                // FindMin is also floored at -1, so positive changeset ids never raise the shelve
                // counter above -1.
                mShId = FindMin(conn, SHID_QUERY, -1);

                mSecPathBrEntryId = FindMax(conn, BRENTRYID_QUERIES, -1);

                snapshot = RepositorySequenceSnapshotReader.GetLastSequenceSnapshot(conn, mDataConn);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            // The merge happens after the connection is released. The snapshot can only push
            // counters further, up for the ascending sequences and down for the shelve sequence,
            // so values recorded in it are not issued again.
            if (snapshot != null)
            {
                mObjId = Math.Max(mObjId, snapshot.ObjId);
                mAclId = Math.Max(mAclId, snapshot.AclId);

                mCsId = Math.Max(mCsId, snapshot.CsId);
                mShId = Math.Min(mShId, snapshot.ShId);

                mSecPathBrEntryId = Math.Max(mSecPathBrEntryId, snapshot.SecPathBrEntryId);
            }

            mbIsInitialized = true;
        }

        /// <summary>
        /// Single-query counterpart of FindMax: returns the smaller of the query result and max, or
        /// max when the result is null. Example: with max -1, a minimum changeset id of 0 returns
        /// -1, while a shelve at -4 returns -4.
        /// </summary>
        long FindMin(
            CmConnection conn,
            string query,
            long max)
        {
            long min = max;

            object objVal = mDataConn.ExecuteScalar(conn, query);
            objVal = ObjectManager.CheckNull(objVal);

            long val = objVal != null ? Convert.ToInt64(objVal) : max;

            min = Math.Min(val, min);

            return min;
        }

        Codice.CM.Common.RepId mRepId = Codice.CM.Common.RepId.Invalid;
        long mCsId = -1;
        long mShId = -1;
        long mSecPathBrEntryId = -1;
    }

    /// <summary>
    /// Plain value holder for the five counters. It is what GetSnapshot returns, what the parser
    /// prints and reads back, and what Initialize merges.
    /// </summary>
    public class RepositorySequenceSnapshot
    {
        public long ObjId;
        public long AclId;

        public long CsId;
        public long ShId;

        public long SecPathBrEntryId;
    }
}

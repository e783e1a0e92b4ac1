/*
 * Reads replication data from a repository database and keeps a set of revision ids already seen
 * in a tree. The RepId-based entry points take a repository connection and build a command. They
 * stream rows through a caller-supplied ReaderDelegate into a list, then release the command and
 * connection in finally blocks so both are returned even when a read throws. A query comes as raw
 * text, as an id-keyed SELECT run once per id, or as text with one or two timestamp parameters. An
 * optional ICancelableProcess stops a read early with partial results, and an optional
 * ReplicatorProgress counts what was read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Data.Security;

using Codice.LogWrapper;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Set of revision ids keyed by RevisionInfo.Id. The dictionary values are always null; only
    /// whether a key is present matters.
    /// </summary>
    public class TreeFetchRevisionCache
    {
        /// <summary>
        /// Walks the tree breadth-first with a queue and caches each node's revision id. A node
        /// whose RevInfo is null is skipped along with its whole subtree, because the continue runs
        /// before its children are enqueued. A null tree leaves the cache unchanged, and a second
        /// call adds to what is already cached.
        /// </summary>
        public void Initialize(Common.Tree.TreeNode baseTree)
        {
            if (baseTree == null)
                return;

            Queue<Common.Tree.TreeNode> nodes = new Queue<Common.Tree.TreeNode>();
            nodes.Enqueue(baseTree);
            while (nodes.Count > 0)
            {
                Common.Tree.TreeNode item = nodes.Dequeue();
                if (item.RevInfo == null)
                    continue;

                // Cache overwrites by key anyway, so this check only avoids a redundant write; an
                // id that appears on several nodes ends up as one entry.
                if (!IsCached(item.RevInfo))
                    Cache(item.RevInfo);

                if (!item.HasChildren)
                    continue;

                foreach (Common.Tree.TreeNode child in item.Children)
                {
                    nodes.Enqueue(child);
                }
            }
        }

        public bool IsCached(RevisionInfo revInfo)
        {
            return mRevsCache.ContainsKey(revInfo.Id);
        }

        public bool IsCached(long revId)
        {
            return mRevsCache.ContainsKey(revId);
        }

        public void Cache(RevisionInfo revInfo)
        {
            mRevsCache[revInfo.Id] = null;
        }

        Dictionary<long, Object> mRevsCache =
            new Dictionary<long, object>();
    }

    internal class SqlReplicatorReader
    {
        /// <summary>
        /// Turns the reader's current row into one item; returning null drops that row from the
        /// result.
        /// </summary>
        internal delegate T ReaderDelegate<T>(
           RepId repId, CmDataReader cmreader);

        protected DataConnection mDataConn;

        internal SqlReplicatorReader(DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        internal char GetParametersNamePrefix()
        {
            return mDataConn.GetParametersNamePrefix();
        }

        /// <summary>
        /// Resolves each seid id to a SEID one at a time through SeidReader, using the repository's
        /// SeidCache and a single connection. The result keeps the input order and has one entry
        /// per id, duplicates included.
        /// </summary>
        internal List<SEID> ReadSeids(
            RepId repId,
            List<long> seidIdsToRetrieve,
            RepositorySeidCache mRepositorySeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SeidCache seidCache = mRepositorySeidCache.GetCache(repId);

                List<SEID> result = new List<SEID>(seidIdsToRetrieve.Count);
                foreach (long seidId in seidIdsToRetrieve)
                {
                    result.Add(SeidReader.GetSeidFromId(mDataConn, conn, seidCache, seidId));
                }
                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Inverse of ReadSeids: maps each SEID to its numeric id over one connection, keeping the
        /// input order.
        /// </summary>
        internal List<long> ResolveSeidIds(
            RepId repId,
            List<SEID> seids,
            RepositorySeidCache repositorySeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                SeidCache seidCache = repositorySeidCache.GetCache(repId);

                List<long> result = new List<long>(seids.Count);
                foreach (SEID seid in seids)
                {
                    result.Add(SeidReader.GetSeidId(mDataConn, conn, seidCache, seid));
                }
                return result;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        internal List<T> ReadObjectsFromQuery<T>(
            RepId repId,
            string query,
            ReaderDelegate<T> dataReader,
            string debugMsg,
            ICancelableProcess cancelChecker)
        {
            // Same as the overload below, but with no progress counter.
            return ReadObjectsFromQuery<T>(repId, query, dataReader,
                debugMsg, cancelChecker, null);
        }

        internal List<T> ReadObjectsFromQuery<T>(
            RepId repId,
            string query,
            ReaderDelegate<T> dataReader,
            string debugMsg,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            // Taken before the connection is acquired, so the logged milliseconds cover acquiring
            // the connection as well as running the query.
            int ts = Environment.TickCount;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                return ReadObjectsFromQuery<T>(conn, repId, query, dataReader,
                    cancelChecker, replicatorProgress);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
                // Logged in finally, so a failed query is still logged with its elapsed time and
                // text.
                mLog.DebugFormat(
                    "{0}. {1} ms. [{2}]", debugMsg, Environment.TickCount - ts, query);
            }
        }

        internal List<T> ReadObjectsFromIds<T>(
            RepId repId,
            string selectFields,
            string fromTables,
            string idField,
            ICollection<long> ids,
            ReaderDelegate<T> dataReader,
            string debugMsg,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            // Null or empty ids return an empty list without taking a connection or logging
            // anything.
            if (ids == null || ids.Count == 0)
                return new List<T>(0);

            int ts = Environment.TickCount;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                return ReadObjectsFromIds<T>(
                    conn,
                    repId,
                    selectFields,
                    fromTables,
                    idField,
                    ids,
                    dataReader,
                    cancelChecker,
                    replicatorProgress);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
                // Logs the number of ids instead of a query, because one query runs per id.
                mLog.DebugFormat(
                    "{0}. {1} ms. [{2}]", debugMsg, Environment.TickCount - ts, ids.Count);
            }
        }

        internal List<T> ReadObjectsInDateRange<T>(
            RepId repId,
            string query,
            string startDateParamName,
            DateTime startDate,
            string endDateParamName,
            DateTime endDate,
            ReaderDelegate<T> dataReader,
            string debugMsg,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            int ts = Environment.TickCount;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                try
                {
                    command.CommandText = query;
                    CreateDateParam(command, startDateParamName, startDate);
                    // With a null end parameter name, only the start date is bound and endDate is
                    // ignored; the query text must reference exactly the parameters bound here.
                    if (endDateParamName != null)
                        CreateDateParam(command, endDateParamName, endDate);

                    return ReadList<T>(repId, conn, command, dataReader,
                        cancelChecker, replicatorProgress);
                }
                finally
                {
                    // Clears the parameters before the command is handed back, so a reused command
                    // carries no stale date values.
                    command.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
                mLog.DebugFormat(
                    "{0}. {1} ms. [{2}]", debugMsg, Environment.TickCount - ts, query);
            }
        }

        internal virtual List<T> ReadObjectsFromIds<T>(
            CmConnection conn,
            RepId repId,
            string selectFields,
            string fromTables,
            string idField,
            ICollection<long> ids,
            ReaderDelegate<T> dataReader,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            List<T> result = new List<T>();

            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                string paramName = mDataConn.GetParametersNamePrefix().ToString() + "id";
                command.CommandText = string.Format(
                    "SELECT {0} FROM {1} WHERE {2}={3}",
                    selectFields, fromTables, idField, paramName);

                IDataParameter param = command.CreateParameter();
                param.ParameterName = paramName;
                command.Parameters.Add(param);

                foreach (long id in ids)
                {
                    param.Value = id;

                    Read<T>(repId, conn, command, dataReader, result);

                    // Cancellation is checked after the current id's rows are read, so those rows
                    // stay in the result. cancelChecker is called here without a null check, so
                    // callers on this path must pass one.
                    if (cancelChecker.IsCanceled())
                        break;

                    if (replicatorProgress != null)
                        replicatorProgress.Increment();
                }

                return result;
            }
            finally
            {
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Runs the query on a connection the caller owns; only the command is created and released
        /// here.
        /// </summary>
        protected List<T> ReadObjectsFromQuery<T>(
            CmConnection conn,
            RepId repId,
            string query,
            ReaderDelegate<T> dataReader,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                command.CommandText = query;

                return ReadList<T>(repId, conn, command, dataReader,
                    cancelChecker, replicatorProgress);
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, command);
            }
        }

        /// <summary>
        /// Checks cancellation before mapping each row and returns the rows gathered so far when
        /// canceled. Null items are neither added to the result nor counted in progress.
        /// </summary>
        List<T> ReadList<T>(
            RepId repId,
            CmConnection conn,
            CmCommand command,
            ReaderDelegate<T> dataReader,
            ICancelableProcess cancelChecker,
            ReplicatorProgress replicatorProgress)
        {
            List<T> result = new List<T>();

            CmDataReader reader = mDataConn.ExecuteReader(conn, command);
            try
            {
                while (reader.Read())
                {
                    if (cancelChecker != null && cancelChecker.IsCanceled())
                        return result;

                    T item = dataReader(repId, reader);

                    if (item != null)
                    {
                        result.Add(item);
                        if (replicatorProgress != null)
                            replicatorProgress.Increment();
                    }
                }
                return result;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Appends the command's rows to the caller's list with no cancellation check and no
        /// progress update; the per-id loop that calls it handles both.
        /// </summary>
        void Read<T>(
            RepId repId, CmConnection conn, CmCommand command,
            ReaderDelegate<T> dataReader, List<T> result)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, command);
            try
            {
                while (reader.Read())
                {
                    T item = dataReader(repId, reader);

                    if (item != null)
                        result.Add(item);
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Passes the connection's provider to DataParam.AssignTimeStamp instead of setting Value
        /// directly, leaving the timestamp encoding to that helper.
        /// </summary>
        void CreateDateParam(CmCommand command, string paramName, DateTime date)
        {
            IDbDataParameter param = command.CreateParameter();
            param.ParameterName = paramName;
            DataParam.AssignTimeStamp(mDataConn.Provider, param, date);
            command.Parameters.Add(param);
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

/*
 * Writes secured path changes to a repository database and keeps the per-repository secured path
 * cache in step. Creation is passed on to SqlDataStore. Updates rewrite the path and tag, and can
 * also replace the branch entries. Deletes remove the secured path's rows and its branch entries.
 * After the database work is done and the connection has been released, each change either stores
 * the updated info in the cache or clears the repository's cache. Changes that touch branch
 * entries through UpdateSecuredPath or DeleteSecuredPath then record a repository sequence
 * snapshot.
 */
using System;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Data.Sequence;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    internal class SecuredPathStore : ISecuredPathStore
    {
        internal SecuredPathStore(
            DataConnection dataConn,
            SqlDataStore dataStore,
            SeidStore seidStore,
            RepositorySecuredPathCache repoSecuredPathCache)
        {
            mDataConn = dataConn;
            mDataStore = dataStore;
            mSeidStore = seidStore;
            mRepoSecuredPathCache = repoSecuredPathCache;
        }

        //
        // ISecuredPathStore
        //
        public long CreateSecuredPath(RepId repId, string path, string tag, long aclId, SEID owner)
        {
            // Only delegates; no cache update or snapshot happens here.
            return mDataStore.CreateSecuredPath(repId, path, tag, aclId, owner);
        }

        public void UpdateSecuredPath(SecuredPathInfo securedPathInfo, SecuredPathBranchEntry[] securedPathBranchEntries)
        {
            // An id of -1 is the unset value, so only secured paths that already exist in the
            // database can be updated.
            CmAssert.AssertTrue(securedPathInfo.Id != -1);

            CmConnection conn = mDataConn.GetRepositoryConnection(securedPathInfo.RepId);

            try
            {
                UpdateSecuredPathObject(conn, securedPathInfo);

                // A null array means "leave branch entries as they are"; any array, even an empty
                // one, triggers the delete-and-reinsert step.
                if (securedPathBranchEntries != null)
                    UpdateSecuredPathBranchEntries(
                        conn, securedPathInfo, securedPathBranchEntries);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            // Reached only if the database steps did not throw, so the cache never receives an
            // info that failed to save.
            CacheSecuredPath(securedPathInfo);

            // A snapshot is taken only when branch entries were rewritten.
            if (securedPathBranchEntries == null)
                return;

            string comment = String.Format(
                "Deleted old branch entries for secured path id:{0} guid:{1} path:'{2}'",
                securedPathInfo.Id, securedPathInfo.GUID, securedPathInfo.Path);

            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                securedPathInfo.RepId, comment, mDataConn, mSeidStore);
        }

        public void DeleteSecuredPath(SecuredPathInfo securedPathInfo)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(securedPathInfo.RepId);

            try
            {
                // Deletes the securedpath row, then its object row, then its branch entries, all
                // on one connection.
                DeleteSecuredPathObject(conn, securedPathInfo.Id);

                DeleteSecuredPathBranchEntries(conn, securedPathInfo.Id);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            ((IBaseCache)mRepoSecuredPathCache.GetCache(securedPathInfo.RepId)).Clear();

            // The whole repository secured path cache was cleared just above rather than one
            // entry; the snapshot then records the deletion.
            string comment = String.Format(
                "Deleted securedpath id:{0} guid:{1} path:{2}", securedPathInfo.Id,
                securedPathInfo.GUID, securedPathInfo.Path);

            RepositorySequenceSnapshotStorer.TakeRepositorySequenceSnapshot(
                securedPathInfo.RepId, comment, mDataConn, mSeidStore);
        }

        /// <summary>
        /// Removes the given branch from every secured path in the repository and clears that
        /// repository's secured path cache; no snapshot is taken.
        /// </summary>
        public void RemoveBranchReferences(RepId repId, long brId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                DeleteReferencedBranchEntries(conn, brId);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            ((IBaseCache)mRepoSecuredPathCache.GetCache(repId)).Clear();
        }

        void UpdateSecuredPathObject(
            CmConnection conn, SecuredPathInfo securedPathInfo)
        {
            // The parameter name carries the connection's provider prefix, so the same text works
            // across providers.
            string pathParam = mDataConn.GetParametersNamePrefix().ToString() + "spath";
            string tagParam = mDataConn.GetParametersNamePrefix().ToString() + "stag";
            // Only spath and stag change; the id is written into the SQL text and the parameters
            // carry the strings.
            string q = string.Format(
                "UPDATE securedpath SET spath = {0}, stag = {1} WHERE iobjid = {2}",
                pathParam, 
                tagParam, 
                securedPathInfo.Id);

            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                cmd.Parameters.Clear();

                cmd.CommandText = q;

                IDataParameter pathParameter = cmd.CreateParameter();
                pathParameter.ParameterName = pathParam;
                // A null path or tag is stored as an empty string.
                pathParameter.Value = securedPathInfo.Path ?? string.Empty;

                IDataParameter tagParameter = cmd.CreateParameter();
                tagParameter.ParameterName = tagParam;
                tagParameter.Value = securedPathInfo.Tag ?? string.Empty;

                cmd.Parameters.Add(pathParameter);
                cmd.Parameters.Add(tagParameter);

                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Parameters are cleared again before release so none stay attached to the command
                // after it is handed back.
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        void UpdateSecuredPathBranchEntries(
            CmConnection conn, 
            SecuredPathInfo securedPathInfo,
            SecuredPathBranchEntry[] securedPathBranchEntries)
        {
            // Replaces the entries: all existing rows for this secured path are deleted before any
            // are inserted.
            DeleteSecuredPathBranchEntries(conn, securedPathInfo.Id);

            // Insertion depends on BrIds in the info, while the inserted values come from the
            // entries array; with null or empty BrIds the old entries are removed and none are
            // added.
            if (securedPathInfo.BrIds == null || securedPathInfo.BrIds.Length == 0)
                return;

            InsertSecuredPathBranchEntries(
                conn, securedPathInfo, securedPathBranchEntries);
        }

        void DeleteSecuredPathBranchEntries(CmConnection conn, long securedPathId)
        {
            string query = string.Format(
                "DELETE from securedpathbranchentry WHERE fidsecuredpath = {0}", securedPathId);

            mDataConn.ExecuteNonQuery(conn, query);
        }

        void DeleteReferencedBranchEntries(
            CmConnection conn, long branchId)
        {
            string query = string.Format(
                "DELETE from securedpathbranchentry WHERE fidbranch = {0}", branchId);

            mDataConn.ExecuteNonQuery(conn, query);
        }

        void InsertSecuredPathBranchEntries(
            CmConnection conn,
            SecuredPathInfo securedPathInfo,
            SecuredPathBranchEntry[] securedPathBranchEntries)
        {
            string entryIdParam = mDataConn.GetParametersNamePrefix().ToString() + "ibranchentryid";
            string branchIdParam = mDataConn.GetParametersNamePrefix().ToString() + "fidbranch";
            // The secured path id is written into the SQL text, and the entry id and branch id are
            // bound as parameters for each row.
            string q = string.Format(
                "INSERT INTO securedpathbranchentry (ibranchentryid, fidsecuredpath, fidbranch) VALUES ({0}, {1}, {2})",
                entryIdParam, securedPathInfo.Id, branchIdParam);

            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                cmd.Parameters.Clear();

                cmd.CommandText = q;

                IDataParameter entryIdParameter = cmd.CreateParameter();
                entryIdParameter.ParameterName = entryIdParam;

                IDataParameter branchIdParameter = cmd.CreateParameter();
                branchIdParameter.ParameterName = branchIdParam;

                cmd.Parameters.Add(entryIdParameter);
                cmd.Parameters.Add(branchIdParameter);

                // One prepared command is reused: each entry's EntryId and BranchId are set on the
                // same two parameters before each execution, and an empty array inserts nothing.
                for (int i = 0; i < securedPathBranchEntries.Length; i++)
                {
                    entryIdParameter.Value = securedPathBranchEntries[i].EntryId;
                    branchIdParameter.Value = securedPathBranchEntries[i].BranchId;

                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        void CacheSecuredPath(SecuredPathInfo securedPathInfo)
        {
            // Puts the updated info in the repository cache instead of clearing it, so other
            // cached secured paths stay loaded.
            mRepoSecuredPathCache.GetCache(securedPathInfo.RepId).SetSecuredPath(securedPathInfo);
        }

        void DeleteSecuredPathObject(
            CmConnection conn, long securedPathId)
        {
            // Removes the securedpath row first and then the object row that shares its iobjid.
            DeleteFromSecuredPathTable(conn, securedPathId);

            DeleteFromObjectTable(conn, securedPathId);
        }

        void DeleteFromSecuredPathTable(
            CmConnection conn, long securedPathId)
        {
            string q = string.Format("DELETE from securedpath WHERE iobjid = {0}", securedPathId);
            mDataConn.ExecuteNonQuery(conn, q);
        }

        void DeleteFromObjectTable(
            CmConnection conn, long securedPathId)
        {
            string q = string.Format("DELETE from object WHERE iobjid = {0}", securedPathId);
            mDataConn.ExecuteNonQuery(conn, q);
        }
        
        RepositorySecuredPathCache mRepoSecuredPathCache;

        DataConnection mDataConn;
        SqlDataStore mDataStore;
        SeidStore mSeidStore;
    }
}

/*
 * Writes rows to the object table for replicated repository objects. Each object info first has
 * its owner resolved to a local SEID. One parameterized command is then prepared and run once per
 * object, either as an INSERT of a full row or as an UPDATE that rewrites an existing row by id.
 * Bare references are inserted with placeholder name, type, ACL and owner values. Each write
 * method borrows a connection and a command and returns both in finally blocks.
 * StorerParameterManager creates the named parameters in field order, and that order is what ties
 * each parameter to its numbered placeholder in the SQL formats.
 */
using System;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Replication;
using Codice.CM.Data.Security;
using System.Collections.Generic;

namespace Codice.CM.Data
{
    class RepObjectStorer
    {
        /// <summary>
        /// The logger takes its name from the SqlDataStore type rather than from this class.
        /// </summary>
        static readonly Codice.LogWrapper.ILog log = Codice.LogWrapper.
            LogManager.GetLogger(typeof(SqlDataStore));

        internal RepObjectStorer(RepId repId, DataConnection dataConn, SeidStore seidStore)
        {
            mRepId = repId;
            mDataConn = dataConn;
            mSeidStore = seidStore;
        }

        /// <summary>
        /// A null or empty list returns before any database work, so the ACL id cache is left
        /// untouched.
        /// </summary>
        internal void SaveFromObjectInfos(
            List<RepObjectInfo> objects,
            ObjectType type, long replicationLogId,
            IOperationProgress progress,
            RepositorySeidCache repositorySeidCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            if (objects == null || objects.Count == 0)
                return;

            SaveRepObjects(objects, type, replicationLogId, repositorySeidCache, progress);
            // Runs only after every row has been saved; if saving throws, no ACL id is cached.
            CacheAclId(mRepId, objects, repositoryAclIdCache);
        }

        internal void SaveRepObjects(
            List<RepObjectInfo> repObjs,
            ObjectType objType, long replicationLogId,
            RepositorySeidCache repositorySeidCache,
            IOperationProgress progress)
        {
            // The order maps one-to-one onto {0}..{9} of INSERT_OBJECT_SQL. Having ten entries
            // makes AssignParameters fill the two GUID columns and the replication log.
            string[] fieldsToAssign = new string[] { "id", "comment", "timestamp", "name", "type",
                                                     "acl", "owner", "guidhigh", "guidlow", "fidreplicationlog"};

            string queryFormat = INSERT_OBJECT_SQL;

            SaveObjects(fieldsToAssign, queryFormat,
                        repObjs, objType, replicationLogId, progress, repositorySeidCache);
        }

        internal void FixReferences(
            List<RepObjectInfo> references,
            ObjectType objType, long replicationLogId,
            RepositorySeidCache repositorySeidCache,
            IOperationProgress progress)
        {
            // With eight fields, AssignParameters puts the replication log id in slot 7 and skips
            // the GUID, so the row's stored GUID columns are not changed.
            string[] fieldsToAssign = new string[] { "id", "comment", "timestamp", "name", "type",
                                                     "acl", "owner", "fidreplicationlog"};

            SaveObjects(fieldsToAssign, FIX_REFERENCE_SQL,
                        references, objType, replicationLogId, progress, repositorySeidCache);
        }

        /// <summary>
        /// Inserts minimal object rows that carry only id, current time, GUID and replication log.
        /// The comment and name are empty, the type is 0, and the ACL and owner are -1.
        /// </summary>
        internal void SaveReferences(List<DataObjectBase> references, IOperationProgress progress)
        {
            if (references == null || references.Count == 0)
                return;

            string[] fieldsToAssign = new string[] { "id", "dtimestamp",
                                                     "iguidhigh", "iguidlow", "fidreplicationlog"};

            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);

            try
            {
                CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                try
                {
                    command.Parameters.Clear();
                    string[] paramNames;
                    IDbDataParameter[] parameters = StorerParameterManager.
                        GetParameters(mDataConn, command.Cmd, fieldsToAssign, out paramNames);

                    // The five generated parameter names fill {0}..{4} in the same order as
                    // fieldsToAssign.
                    command.CommandText = string.Format(
                        "INSERT INTO object (iobjid, scomment, dtimestamp, " +
                        "sname, itype, fidacl, fidowner, iguidhigh, iguidlow, fidreplicationlog) " +
                        "VALUES ({0}, '', {1}, '', 0, -1, -1, {2}, {3}, {4})",
                        paramNames);

                    foreach (DataObjectBase reference in references)
                    {
                        ((IDataParameter)parameters[0]).Value = reference.ObjId;
                        ((IDataParameter)parameters[1]).Value = SystemDateTime.GetDateTime();

                        long guidHigh, guidLow;
                        // A GUID is stored as two 64-bit columns, high and low.
                        GUIDStorer.GuidToLongs(reference.GUID, out guidHigh, out guidLow);

                        ((IDataParameter)parameters[2]).Value = guidHigh;
                        ((IDataParameter)parameters[3]).Value = guidLow;
                        ((IDataParameter)parameters[4]).Value = reference.FIdReplicationLog;

                        command.ExecuteNonQuery();

                        if (progress != null)
                            progress.Increment();
                    }
                    command.Parameters.Clear();
                }
                catch (Exception ex)
                {
                    // Logs the error and rethrows with the original stack trace; the command is
                    // still released by the finally block.
                    log.ErrorFormat("Error in SaveReferences: {0}\n{1}\n",
                                    ex.Message, ex.StackTrace);
                    throw;
                }
                finally
                {
                    mDataConn.ReleaseCommand(conn, command);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }


        /// <summary>
        /// Shared by the insert and update paths, which differ only in the field list and the SQL
        /// format. Owners are translated for the whole list before the connection is taken, and
        /// then the same command is run once per object, with progress advancing one step per row.
        /// </summary>
        void SaveObjects(
            string[] fieldNames,
            string queryFormat,
            List<RepObjectInfo> repObjs,
            ObjectType objType, long replicationLogId,
            IOperationProgress progress,
            RepositorySeidCache repositorySeidCache)
        {
            if (repObjs == null || repObjs.Count == 0)
                return;

            // Changes FIdOwner and Owner on the caller's objects, and does so before any row is
            // written.
            foreach (RepObjectInfo obj in repObjs)
                TranslateSeid(mRepId, obj, repositorySeidCache);

            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);

            CmCommand command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                command.Parameters.Clear();
                string[] paramNames;
                IDbDataParameter[] parameters = StorerParameterManager.GetParameters(
                    mDataConn, command.Cmd, fieldNames, out paramNames);

                // Each placeholder becomes a parameter name. For example, with the prefix ':' the
                // {0} placeholder becomes ":paramid".
                command.CommandText = string.Format(queryFormat, paramNames);

                foreach (RepObjectInfo obj in repObjs)
                {
                    AssignParameters(parameters, obj, objType, replicationLogId);

                    command.ExecuteNonQuery();

                    if (progress != null)
                        progress.Increment();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in SaveRepObjects: {0}\n{1}\n",
                                ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                command.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, command);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Fills the parameters by position, and the array length decides the layout. Seven
        /// parameters stop after the owner. Eight parameters put the replication log in slot 7. Ten
        /// parameters add the GUID halves in slots 7 and 8 and the replication log in slot 9.
        /// </summary>
        void AssignParameters(IDbDataParameter[] parameters,
                              RepObjectInfo obj, ObjectType objType, long replicationLogId)
        {
            ((IDataParameter)parameters[0]).Value = obj.Id;

            // Runs the configured comment length check before the comment is assigned.
            CommentLengthChecker.CheckCommentLimit(mDataConn.Config, obj.Comment);

            ((IDataParameter)parameters[1]).Value = obj.Comment == null ?
                (object)DBNull.Value : mDataConn.GetParamStringEscaped(obj.Comment);

            DataParam.AssignTimeStamp(mDataConn.Provider, parameters[2], obj.UtcTimeStamp);
            ((IDataParameter)parameters[3]).Value = string.Empty;
            ((IDataParameter)parameters[4]).Value = (short)objType;
            ((IDataParameter)parameters[5]).Value = obj.FIdAcl;
            ((IDataParameter)parameters[6]).Value = obj.FIdOwner;

            if (parameters.Length == 7)
            {
                return;
            }

            if (parameters.Length == 8)
            {
                ((IDataParameter)parameters[7]).Value = replicationLogId;
                return;
            }

            // The new GUID is written back to the object, so the caller sees the value that was
            // stored.
            if (obj.GUID == Guid.Empty)
                obj.GUID = Guid.NewGuid();

            long guidHigh, guidLow;
            GUIDStorer.GuidToLongs(obj.GUID, out guidHigh, out guidLow);

            ((IDataParameter)parameters[7]).Value = guidHigh;
            ((IDataParameter)parameters[8]).Value = guidLow;
            ((IDataParameter)parameters[9]).Value = replicationLogId;
        }

        /// <summary>
        /// Records each object's ACL id under its object id in the repository's ACL id cache. Later
        /// entries for the same id overwrite earlier ones.
        /// </summary>
        internal static void CacheAclId(
            RepId repId,
            List<RepObjectInfo> repObjInfos,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            for (int i = 0; i < repObjInfos.Count; i++)
            {
                RepObjectInfo repObjInfo = repObjInfos[i];
                repositoryAclIdCache.GetCache(repId).
                    SetAclId(repObjInfo.Id, repObjInfo.FIdAcl);
            }
        }

        /// <summary>
        /// The order matters: the local SEID id is obtained from the incoming Owner, creating the
        /// user if needed, before Owner is replaced with its translated reference.
        /// </summary>
        void TranslateSeid(
            RepId repId,
            RepObjectInfo target,
            RepositorySeidCache repositorySeidCache)
        {
            target.FIdOwner = mSeidStore.GetOrCreateSeid(
                repId, target.Owner, UserCreationControl.Active.Force);

            target.Owner = repositorySeidCache.
                GetCache(repId).TranslateSeidReference(target.Owner);
        }

        RepId mRepId;
        DataConnection mDataConn;
        SeidStore mSeidStore;

        /// <summary>
        /// Placeholders {0}..{9} follow the ten-field list in SaveRepObjects.
        /// </summary>
        const string INSERT_OBJECT_SQL =
            "INSERT INTO object " +
            "(iobjid, scomment, dtimestamp, sname, itype, fidacl, " +
            "fidowner, iguidhigh, iguidlow, fidreplicationlog) " +
            "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9})";

        /// <summary>
        /// {0} is used only in the WHERE clause. {1}..{7} follow the eight-field list in
        /// FixReferences, so the GUID columns are not touched.
        /// </summary>
        const string FIX_REFERENCE_SQL =
            "UPDATE object SET scomment = {1}, dtimestamp = {2}, sname = {3}, " +
            "itype = {4}, fidacl = {5}, fidowner = {6}, fidreplicationlog={7} " +
            "WHERE iobjid = {0}";
    }

    /// <summary>
    /// Creates one parameter for each field, named by the connection's prefix plus "param" plus the
    /// field name, and adds them to the command in field order.
    /// </summary>
    public class StorerParameterManager
    {
        public static IDbDataParameter[] GetParameters(
            DataConnection dataConn,
            IDbCommand command,
            string[] fieldNames,
            out string[] paramNames)
        {
            // For example, with the prefix '@', the field "guidhigh" becomes "@paramguidhigh".
            paramNames = new string[fieldNames.Length];

            for (int i = 0; i < paramNames.Length; i++)
                paramNames[i] = dataConn.GetParametersNamePrefix() +
                                "param" + fieldNames[i];

            IDbDataParameter[] parameters = new IDbDataParameter[paramNames.Length];

            for (int i = 0; i < paramNames.Length; i++)
            {
                // Index i of the returned array, of paramNames and of fieldNames all refer to the
                // same field, which callers rely on when they assign parameters by position.
                parameters[i] = CreateParameterNamed(command, paramNames[i]);
                command.Parameters.Add(parameters[i]);
            }

            return parameters;
        }

        static IDbDataParameter CreateParameterNamed(IDbCommand command, string name)
        {
            IDbDataParameter result = command.CreateParameter();
            result.ParameterName = name;

            return result;
        }
    }
}

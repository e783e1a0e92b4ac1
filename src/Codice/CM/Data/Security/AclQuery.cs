/*
 * Resolves access control lists for the repository server, for repositories and for individual
 * repository objects, checking in-memory caches first and querying the database only on a miss.
 * Object lookups go in two steps: an object id becomes an ACL id, using the per-repository id
 * cache, then the object table, then the repository's own ACL id as fallback. That ACL id then
 * becomes a full Acl, using the per-repository ACL cache, which is bulk-filled by LoadAcls the
 * first time it is found empty, with AclReader handling single misses. The server ACL and trigger
 * ACLs are read through the repositories connection rather than a repository connection, and carry
 * only granted and denied permissions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    internal class AclQuery : IAclQuery
    {
        /**************** IAclQuery impl *************************/
        long IAclQuery.GetNextRepositoryAclId(RepId repId)
        {
            return mDataConn.Sequencer.GetNextRepositoryAclId(repId);
        }

        long IAclQuery.GetNextRepositoryAclIds(RepId repId, int count)
        {
            return mDataConn.Sequencer.GetNextRepositoryAclIds(repId, count);
        }
        
        /// <summary>
        /// On a cache miss the ACL is read with LoadRepositoryServerAcl and stored in
        /// mRepositoriesAclCache before being returned, so later calls are answered from that
        /// cache.
        /// </summary>
        Acl IAclQuery.GetRepositoryServerAcl()
        {
            Acl repositoriesAcl = mRepositoriesAclCache.GetRepositoryServerAcl();

            if (repositoriesAcl != null)
                return repositoriesAcl;

            repositoriesAcl = LoadRepositoryServerAcl();

            mRepositoriesAclCache.SetRepositoryServerAcl(repositoriesAcl);

            return repositoriesAcl;
        }

        /// <summary>
        /// GetObjectAclId already substitutes the repository ACL id for objects whose type carries
        /// no ACL of their own, so the second step only ever sees an ACL id; when the object row is
        /// missing it passes -1 on to GetRepAcl.
        /// </summary>
        Acl IAclQuery.GetRepObjectAcl(RepId repId, long objId)
        {
            long aclId = GetObjectAclId(repId, objId);

            return ((IAclQuery)this).GetRepAcl(repId, aclId);
        }

        /// <summary>
        /// Resolution runs in three passes that each add only the ids still missing: the id cache,
        /// then the object table, then the repository ACL id for everything left. For objIds
        /// {1,2,3} with 1→10 cached, object 2 a Branch with fidacl 20, and object 3 absent, the
        /// result is {1→10, 2→20, 3→repository ACL id}. objIds must hold no duplicates, because the
        /// Add calls further down would throw. Ids found in the database here are not written back
        /// to the id cache.
        /// </summary>
        Dictionary<long, long> IAclQuery.GetRepObjectsAclIds(
            RepId repId, ICollection<long> objIds)
        {
            Dictionary<long, long> result =
                GetRepObjectAclsIdsFromCache(repId, objIds);

            ICollection<long> pendingObjIds =
                GetNotResolvedObjIds(objIds, result);

            FillRepObjectsAclIdsFromDB(repId, pendingObjIds, result);

            FillRepObjectsWithRepAclId(repId, objIds, result);

            return result;
        }

        Acl IAclQuery.GetRepositoryAcl(RepId repId)
        {
            long aclId = GetRepositoryAclId(repId);

            return ((IAclQuery)this).GetRepAcl(repId, aclId);
        }

        /// <summary>
        /// Lookup order: the repository's ACL cache, then a bulk load of every ACL of the
        /// repository if that cache is still empty, then a single-ACL read through AclReader. A
        /// non-empty cache that lacks the id goes straight to the single read, which also stores
        /// the ACL in mRepoAclCache.
        /// </summary>
        Acl IAclQuery.GetRepAcl(RepId repId, long aclId)
        {
            // Search ACL repository cache and query only this ACL if not found
            AclCache aclCache = mRepoAclCache.GetCache(repId);

            Acl repository_acl = aclCache.GetAcl(aclId);

            if (repository_acl != null)
                return repository_acl;

            // The bulk load runs only on an empty cache, so a repository is fully loaded at most
            // once through this path and later misses cost one small query each.
            if (aclCache.Empty)
            {
                LoadAcls(repId, aclCache);

                repository_acl = aclCache.GetAcl(aclId);

                if (repository_acl != null)
                    return repository_acl;
            }

            AclReader obj_reader = new AclReader(repId, mDataConn);

            return obj_reader.Read(aclId, mRepositorySeidCache, mRepoAclCache);
        }

        /// <summary>
        /// The parent is chosen by the kind of object that created the ACL. The server and
        /// non-module repositories inherit from the server ACL. A module inherits from its parent
        /// module's repository ACL, or from the top repository's ACL when there is no parent
        /// module. A repository object inherits from parentAclId inside its own repository. Any
        /// other creator type gets null.
        /// </summary>
        Acl IAclQuery.GetParentAcl(Acl acl, long parentAclId)
        {
            SOT creatorObject = acl.CreatorObject;

            if (creatorObject is SOTRepositoryServer)
                return ((IAclQuery)this).GetRepositoryServerAcl();

            if (creatorObject is SOTRepository)
            {
                SOTRepository creatorRepository = (SOTRepository)creatorObject;

                if (!creatorRepository.RepId.IsModule())
                    return ((IAclQuery)this).GetRepositoryServerAcl();

                int parentModuleId = mRepositoryQuery.GetParentModuleId(
                    creatorRepository.RepId);

                // A parent module id of -1 means the module sits directly under the repository.
                // For example, a module of repository 5 with parent -1 resolves to the ACL of
                // RepId(5).
                if (parentModuleId == -1)
                    return ((IAclQuery)this).GetRepositoryAcl(
                        new RepId(creatorRepository.RepId.Id));

                return ((IAclQuery)this).GetRepositoryAcl(
                    new RepId(creatorRepository.RepId.Id, (uint)parentModuleId));
            }

            SOTRepObject creatorRepObject = creatorObject as SOTRepObject;

            if (creatorRepObject != null)
                return ((IAclQuery)this).GetRepAcl(
                    creatorRepObject.RepId, parentAclId);

            return null;
        }

        /// <summary>
        /// The trigger's fidacl is read as a server-level ACL, so it gets the server's creator
        /// object, and GetParentAcl on it therefore returns the repository server ACL.
        /// </summary>
        Acl IAclQuery.GetTriggerAcl(long triggerId)
        {
            string query =
                "SELECT fidacl "
              + "FROM triggeraction "
              + "WHERE iobjid = " + triggerId;

            return GetRepServerAcl(query);
        }

        /// <summary>
        /// Preloads every ACL of the repository into its cache unless the cache already holds
        /// entries, in which case nothing is reread.
        /// </summary>
        void IAclQuery.LoadRepositoryAcls(RepId repId)
        {
            AclCache aclCache = mRepoAclCache.GetCache(repId);

            if (!aclCache.Empty)
                return;

            LoadAcls(repId, aclCache);
        }

        /// <summary>
        /// The server ACL is the one row in the repositories database whose fidcreator is -1.
        /// </summary>
        Acl LoadRepositoryServerAcl()
        {
            string query =
                "SELECT iaclid "
              + "FROM acl "
              + "WHERE fidcreator = -1";

            return GetRepServerAcl(query);
        }

        /// <summary>
        /// One parameterized command is reused for all ids, at one round trip per id. Ids with no
        /// object row, or whose type carries no ACL, are left out of repObjectsAclIds so that
        /// FillRepObjectsWithRepAclId gives them the repository ACL id.
        /// </summary>
        protected virtual void FillRepObjectsAclIdsFromDB(
            RepId repId,
            ICollection<long> pendingObjIds,
            Dictionary<long, long> repObjectsAclIds)
        {
            // Returning here avoids taking a repository connection when every id was already
            // resolved from the cache.
            if (pendingObjIds.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // The parameter marker comes from the data connection, so the same SQL text works
                // with whatever prefix the backend expects.
                string objIdParamName = 
                    mDataConn.GetParametersNamePrefix().ToString() + "objId";

                CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
                cmd.CommandText =
                    "SELECT fidacl, itype "
                  + "FROM object "
                  + "WHERE iobjid = " + objIdParamName;
                try
                {
                    cmd.Parameters.Clear();

                    IDataParameter param = cmd.CreateParameter();
                    param.ParameterName = objIdParamName;
                    cmd.Parameters.Add(param);

                    foreach (long objId in pendingObjIds)
                    {
                        param.Value = objId;

                        CmDataReader dataReader = mDataConn.ExecuteReader(conn, cmd);
                        try
                        {
                            if (!dataReader.Read())
                                continue;

                            long aclId = dataReader.GetIntId(0);
                            ObjectType objType = (ObjectType)Convert.ToInt16(
                                dataReader.Reader[1]);

                            if (!IsObjectTypeWithAcl(objType))
                                continue;

                            // Add cannot collide here, because pendingObjIds holds only ids that
                            // were not resolved from the cache.
                            repObjectsAclIds.Add(objId, aclId);
                        }
                        finally
                        {
                            dataReader.Close();
                        }
                    }
                }
                finally
                {
                    // The parameter is removed before ReleaseCommand, so the command goes back
                    // without the binding added here.
                    cmd.Parameters.Clear();
                    mDataConn.ReleaseCommand(conn, cmd);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// The id cache reports a miss as -1, and such ids are simply left out of the result.
        /// </summary>
        Dictionary<long, long> GetRepObjectAclsIdsFromCache(RepId repId, ICollection<long> objIds)
        {
            Dictionary<long, long> result = new Dictionary<long, long>();

            AclIdCache aclIdCache = mRepositoryAclIdCache.GetCache(repId);

            foreach (long objId in objIds)
            {
                long aclId = aclIdCache.GetAclId(objId);

                if (aclId == -1)
                    continue;

                result.Add(objId, aclId);
            }

            return result;
        }

        /// <summary>
        /// When nothing is resolved, the input collection itself is returned rather than a copy.
        /// When the counts match, an empty list is returned without scanning. Otherwise the ids
        /// absent from resolved are kept in input order, for example {1,2,3} with 1 resolved gives
        /// [2,3]. The count shortcut assumes objIds has no duplicates.
        /// </summary>
        ICollection<long> GetNotResolvedObjIds(
            ICollection<long> objIds, Dictionary<long, long> resolved)
        {
            if (resolved.Count == 0)
                return objIds;

            IList<long> result = new List<long>();

            if (resolved.Count == objIds.Count)
                return result;

            foreach (long objId in objIds)
            {
                if (resolved.ContainsKey(objId))
                    continue;

                result.Add(objId);
            }

            return result;
        }

        /// <summary>
        /// The repository ACL id is looked up only when at least one id is still unresolved. It may
        /// be -1 if the repository has no ACL row, and it is then stored as-is.
        /// </summary>
        void FillRepObjectsWithRepAclId(RepId repId, 
            ICollection<long> objIds,
            Dictionary<long, long> result)
        {
            if (result.Count == objIds.Count)
                return;
            
            long repAclId = GetRepositoryAclId(repId);

            foreach (long objId in objIds)
            {
                if (result.ContainsKey(objId))
                    continue;

                result[objId] = repAclId;
            }
        }

        /// <summary>
        /// A repository's own ACL is the acl row whose fidcreator is negative, matching how
        /// AclReader maps negative creators to SOTRepository. A -1 result is not cached, so a
        /// repository without such a row is queried again on every call.
        /// </summary>
        long GetRepositoryAclId(RepId repId)
        {

            long aclId = mRepositoryAclIdCache.GetRepositoryAclId(repId);

            if (aclId != -1)
                return aclId;

            aclId = GetAclIdFromDatabase(repId,
                "SELECT iaclid FROM acl WHERE fidcreator < 0");

            if (aclId == -1)
                return -1;

            mRepositoryAclIdCache.SetRepositoryAclId(repId, aclId);

            return aclId;
        }

        /// <summary>
        /// Object ACL ids are cached only after they are fully resolved, including the fallback: an
        /// object of a type without its own ACL, such as a Revision, is cached under its object id
        /// with the repository ACL id. A missing object returns -1 and caches nothing.
        /// </summary>
        long GetObjectAclId(RepId repId, long objId)
        {
            AclIdCache aclIdCache = mRepositoryAclIdCache.GetCache(repId);

            long aclId = aclIdCache.GetAclId(objId);
            if (aclId != -1)
                return aclId;

            ObjectType objType;
            if (!GetAclIdAndTypeFromDatabase(repId,
                "SELECT fidacl, itype FROM object WHERE iobjid = " + objId,
                out aclId, out objType))
                return -1;

            if (!IsObjectTypeWithAcl(objType))
                aclId = GetRepositoryAclId(repId);

            if (aclId == -1)
                return -1;

            aclIdCache.SetAclId(objId, aclId);

            return aclId; 
        }

        /// <summary>
        /// Only these seven object types keep their own fidacl; any other type inherits the
        /// repository ACL.
        /// </summary>
        protected static bool IsObjectTypeWithAcl(ObjectType type)
        {
            return type == ObjectType.Repository
                || type == ObjectType.Attribute
                || type == ObjectType.Branch
                || type == ObjectType.Link
                || type == ObjectType.Marker
                || type == ObjectType.SecuredPath
                || type == ObjectType.RepObject;
        }

        /**************** end IAclQuery impl *************************/

        /**************** private methods *************************/
        Acl LoadRepositoryServerAcl(CmConnection conn, string query)
        {
            // Only the first row is read: the id from column 0, with the creator always set to the
            // repository server, whatever query produced the row.
            CmDataReader dataReader = mDataConn.ExecuteReader(conn, query);

            try
            {
                if (!dataReader.Reader.Read())
                    return null;

                // There's only ONE ACL defined on the repository server.
                Acl newAcl = new Acl();
                newAcl.AclId = Convert.ToInt64(dataReader.Reader[0]);
                newAcl.CreatorObject = new SOTRepositoryServer();

                return newAcl;
            }
            finally
            {
                mDataConn.ReleaseReader(dataReader);
            }
        }

        /// <summary>
        /// Each call takes and releases its own repository connection. ExecuteScalar yields the
        /// first column of the first row, and a null coming out of ObjectManager.CheckNull is
        /// reported as -1.
        /// </summary>
        long GetAclIdFromDatabase(RepId repId, string query)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                cmd.CommandText = query;

                object aclIdValue = ObjectManager.CheckNull(
                    mDataConn.ExecuteScalar(conn, cmd));

                if (aclIdValue == null)
                    return -1;

                return Convert.ToInt64(aclIdValue);
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns false with aclId -1 when the query finds no row. Callers must check the return
        /// value before using type, which then holds only a placeholder.
        /// </summary>
        bool GetAclIdAndTypeFromDatabase(
            RepId repId, string query, out long aclId, out ObjectType type)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                CmDataReader dataReader = mDataConn.ExecuteReader(conn, query);
                try
                {
                    if (!dataReader.Reader.Read())
                    {
                        aclId = -1;
                        type = ObjectType.Revision; // whatever
                        return false;
                    }

                    aclId = Convert.ToInt64(dataReader.Reader[0]);
                    type = (ObjectType)Convert.ToInt16(dataReader.Reader[1]);

                    return true;
                }
                finally
                {
                    mDataConn.ReleaseReader(dataReader);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns null when the query finds no row, without reading entries. Otherwise it fills
        /// entries in the server format, with granted and denied only and no SEID cache, then fills
        /// the inheritance entries, all on the same repositories connection.
        /// </summary>
        Acl GetRepServerAcl(string query)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                Acl repositoriesAcl = LoadRepositoryServerAcl(conn, query);

                if (repositoriesAcl == null)
                    return null;

                AclReader aclReader = new AclReader(
                    RepId.Invalid, mDataConn);

                aclReader.FillRepServerAclEntries(null, conn, repositoriesAcl);
                aclReader.FillAclInheritanceEntries(conn, repositoriesAcl);

                return repositoriesAcl;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        void LoadAcls(RepId repId, AclCache cache)
        {
            // The lock is static, so bulk loads are serialized across all AclQuery instances and
            // all repositories. The tick difference is logged as the load time in milliseconds.
            lock(mLoadAllAclsLock)
            {
                int tickCount = Environment.TickCount;
                // it is critical not to have per level cache until the tables are read!!
                AllAclReader aclReader = new AllAclReader(repId, mDataConn);
                aclReader.FillCache(cache, mRepositorySeidCache);
                mLog.DebugFormat("Loaded all ACLs for repo {0}. {1} ms",
                    repId, Environment.TickCount - tickCount);
            }
        }
        /**************** end private methods *************************/

        /**************** constructor *************************/
        internal AclQuery(DataConnection dataConn,
            RepositoryQuery repositoryQuery,
            RepositorySeidCache repositorySeidCache,
            RepositoriesAclCache repositoriesAclCache,
            RepositoryAclCache repoAclCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            mDataConn = dataConn;
            mRepositoryQuery = repositoryQuery;
            mRepositorySeidCache = repositorySeidCache;
            mRepositoriesAclCache = repositoriesAclCache;
            mRepoAclCache = repoAclCache;
            mRepositoryAclIdCache = repositoryAclIdCache;
        }
        /**************** end constructor *************************/

        protected DataConnection mDataConn;
        /// <summary>
        /// Supplies GetParentModuleId, used by GetParentAcl to walk from a module to its parent.
        /// </summary>
        RepositoryQuery mRepositoryQuery;
        RepositorySeidCache mRepositorySeidCache;
        /// <summary>
        /// Holds the single repository server ACL.
        /// </summary>
        RepositoriesAclCache mRepositoriesAclCache;
        /// <summary>
        /// Per-repository caches of full Acl objects keyed by ACL id, filled by LoadAcls and by
        /// AclReader.Read.
        /// </summary>
        RepositoryAclCache mRepoAclCache;
        /// <summary>
        /// Per-repository caches that map object ids to ACL ids, plus each repository's own ACL id.
        /// </summary>
        RepositoryAclIdCache mRepositoryAclIdCache;

        /// <summary>
        /// Shared by every instance, so a bulk ACL load in one repository waits for a load running
        /// in any other.
        /// </summary>
        static object mLoadAllAclsLock = new object();

        static ILog mLog = 
            LogManager.GetLogger("Security");
    }
}

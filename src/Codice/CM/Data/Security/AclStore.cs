/*
 * Writes ACLs, their entries and their inheritance links to the database as formatted SQL, then
 * refreshes the in-memory ACL caches. The ACL's creator object decides the scope.
 * Repository-server and repositories-trigger creators use the repositories connection, object ids,
 * ACL ids and seid table. Repository and repository-object creators use the per-repository ones.
 * UpdateAcl rewrites an existing ACL by resetting its creator, deleting all its entry and
 * inheritance rows and reinserting them, while CreateAcl assigns an id when needed and inserts.
 * Both release the connection before touching the cache, and skip the cache when a statement
 * throws.
 */
using Codice.CM.Common;
using Codice.CM.Server;

using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    internal class AclStore : IAclStore
    {
        internal AclStore(
            DataConnection dataConn,
            IRepositoryQuery repositoryQuery,
            IDataQuery dataQuery,
            SeidStore seidCreator,
            SeidCache repositoriesSeidCache,
            RepositoriesAclCache repositoriesAclCache,
            RepositoryAclCache repoAclCache,
            RepositoryAclIdCache repositoryAclIdCache)
        {
            mDataConn = dataConn;
            mRepositoryQuery = repositoryQuery;
            mDataQuery = dataQuery;
            mSeidCreator = seidCreator;
            mRepositoriesSeidCache = repositoriesSeidCache;
            mRepositoriesAclCache = repositoriesAclCache;
            mRepoAclCache = repoAclCache;
            mRepositoryAclIdCache = repositoryAclIdCache;
        }

        public void UpdateAcl(Codice.CM.Server.Acl acl)
        {
            // Precondition: only an ACL that already has an id can be updated.
            CmAssert.AssertTrue(acl.AclId != -1);

            CmConnection conn = GetConnectionFromObject(acl.CreatorObject);
            try
            {
                UpdateAclCreator(conn, acl);
                // Entries and inheritance rows are replaced wholesale rather than compared.
                // Deleting before saving keeps rows already stored from being duplicated when they
                // are written again.
                DeleteEntries(conn, acl);
                DeleteInheritance(conn, acl);
                SaveEntries(conn, acl, mRepositoriesSeidCache);
                SaveInheritance(conn, acl);
            }
            finally { mDataConn.ReleaseConnection(conn); }
            // Only reached when every statement above succeeded; the connection has already been
            // released by then.
            UpdateAclCache(acl);
        }

        public void CreateAcl(Codice.CM.Server.Acl acl)
        {
            CmConnection conn = GetConnectionFromObject(acl.CreatorObject);
            try
            {
                // This overload assigns acl.AclId when it is -1. The saves that follow depend on
                // it, since their rows reference acl.AclId.
                CreateAcl(conn, acl);
                SaveEntries(conn, acl, mRepositoriesSeidCache);
                SaveInheritance(conn, acl);
            }
            finally { mDataConn.ReleaseConnection(conn); }
            UpdateAclCache(acl);
        }

        public void UpdateRepObjectAcl(RepId repId, long objId, long aclId)
        {
            // Points the object's fidacl at the new ACL. The repository's ACL id cache is updated
            // only after the UPDATE returns without throwing.
            string updateAclQuery = string.Format(
                "UPDATE object SET fidacl = {0} WHERE iobjid = {1}", aclId, objId);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                mDataConn.ExecuteNonQuery(conn, updateAclQuery);
                mRepositoryAclIdCache.GetCache(repId).SetAclId(
                    objId, aclId);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        public void UpdateTriggerAcl(long triggerId, long aclId)
        {
            // The placeholders appear out of order but still map correctly: {1} is aclId and {0}
            // is triggerId. No cache is refreshed for triggers.
            string updateAclQuery = string.Format(
                "UPDATE triggeraction SET fidacl = {1} WHERE iobjid = {0}",
                triggerId,
                aclId);

            CmConnection conn = mDataConn.GetRepositoriesConnection();
            try
            {
                mDataConn.ExecuteNonQuery(conn, updateAclQuery);
            }
            finally { mDataConn.ReleaseConnection(conn); }
        }

        public void CleanRepositoriesAclCache()
        {
            mRepositoriesAclCache.Clean();
        }

        public void CleanAclCache(RepId repId)
        {
            // Clears only this repository's object-to-ACL-id cache; the ACL caches themselves are
            // left as they are.
            mRepositoryAclIdCache.GetCache(repId).Clear();
        }

        public void CleanAclCachesForTesting()
        {
            mRepoAclCache.ClearAll();
            mRepositoriesAclCache.ClearAll();
        }

        /// <summary>
        /// Gives the value stored in acl.fidcreator. Repository-server and repository creators are
        /// stored as -1, and triggers and repository objects by their ObjId. Any other SOT type
        /// fails the final cast.
        /// </summary>
        static long GetObjIdFromSOT(SOT obj)
        {
            if (obj is SOTRepositoryServer)
                return -1;
            if (obj is SOTRepository)
                return -1;
            if (obj is SOTTrigger)
                return ((SOTTrigger)obj).ObjId;
            return ((SOTRepObject)obj).ObjId;
        }

        void SaveEntries(CmConnection conn, Codice.CM.Server.Acl acl,
            SeidCache repositoriesSeidCache)
        {
            // A null entry list writes nothing; it is not treated as an error.
            if (acl.Entries == null)
                return;

            foreach (AclEntry entry in acl.Entries)
            {
                // Entries without a SEID are skipped, so they are lost on update because the old
                // rows were already deleted.
                if (entry.Seid == null) // Invalid entry
                    continue;

                string query = GetInsertQueryFromObject(acl, entry, repositoriesSeidCache);
                mDataConn.ExecuteNonQuery(conn, query);
            }
        }

        void SaveInheritance(CmConnection conn, Codice.CM.Server.Acl acl)
        {
            if (acl.Inheritance == null)
                return;

            foreach (AclInheritanceEntry entry in acl.Inheritance)
            {
                // Each inheritance row gets a fresh object id from the creator's scope and links
                // this ACL (fidacl) to the inherited one (iidaclinh).
                string query = string.Format(
                    "INSERT INTO aclinhentry(iaclentryid, fidacl, iidaclinh) " +
                    "VALUES ({0}, {1}, {2})",
                    GetNextSecurityObjectId(acl.CreatorObject), acl.AclId, entry.AclId);

                mDataConn.ExecuteNonQuery(conn, query);
            }
        }

        void DeleteInheritance(CmConnection conn, Codice.CM.Server.Acl acl)
        {
            string query = "DELETE FROM aclinhentry WHERE fidacl = " + acl.AclId;
            mDataConn.ExecuteNonQuery(conn, query);
        }

        void DeleteEntries(CmConnection conn, Codice.CM.Server.Acl acl)
        {
            string query = "DELETE FROM aclentry WHERE fidacl = " + acl.AclId;
            mDataConn.ExecuteNonQuery(conn, query);
        }

        void UpdateAclCreator(CmConnection conn, Codice.CM.Server.Acl acl)
        {
            long objId = GetObjIdFromSOT(acl.CreatorObject);

            string updateAclQuery = string.Format(
                "UPDATE {0} SET fidcreator = {1} WHERE iaclid = {2}",
                "acl",
                objId,
                acl.AclId);

            mDataConn.ExecuteNonQuery(conn, updateAclQuery);
        }

        void CreateAcl(CmConnection conn, Codice.CM.Server.Acl acl)
        {
            // -1 means unassigned; a caller-supplied id is kept as is.
            if (acl.AclId == -1)
                acl.AclId = GetNextAclId(acl.CreatorObject);

            CreateNewAcl(conn, acl);
        }

        void CreateNewAcl(CmConnection conn, Codice.CM.Server.Acl acl)
        {
            long objId = GetObjIdFromSOT(acl.CreatorObject);

            string createAclEntryQuery = string.Format(
                "INSERT INTO acl (iaclid, fidcreator) VALUES ({0}, {1})",
                acl.AclId, objId);

            mDataConn.ExecuteNonQuery(conn, createAclEntryQuery);
        }

        CmConnection GetConnectionFromObject(SOT sot)
        {
            // Checks run in order. A creator matching none of the types trips the assertion and
            // returns null.
            if (sot is SOTRepositoryServer || sot is SOTRepositoriesTrigger)
                return mDataConn.GetRepositoriesConnection();
            if (sot is SOTRepository)
                return mDataConn.GetRepositoryConnection(
                    ((SOTRepository)sot).RepId);
            if (sot is SOTRepObject)
                return mDataConn.GetRepositoryConnection(
                    ((SOTRepObject)sot).RepId);

            CmAssert.AssertTrue(false);//Unreachable
            return null;
        }

        string GetInsertQueryFromObject(Codice.CM.Server.Acl acl, 
            AclEntry entry,
            SeidCache repositoriesSeidCache)
        {
            long seidId = GetOrCreateSeidForAclEntry(acl.CreatorObject, 
                entry.Seid, repositoriesSeidCache);

            // Server-scope rows store only granted and denied. Any override bits on such an entry,
            // for example OverrideGranted, are not written.
            if (acl.CreatorObject is SOTRepositoryServer ||
                acl.CreatorObject is SOTRepositoriesTrigger)
            {
                return string.Format(
                    "INSERT INTO aclentry(iaclentryid, fidacl, fidseid, " +
                    "igranted, idenied) VALUES ({0}, {1}, {2}, {3}, {4})",
                    GetNextSecurityObjectId(acl.CreatorObject), acl.AclId, seidId,
                    (int)entry.Perm.Granted, (int)entry.Perm.Denied);
            }

            return string.Format(
                "INSERT INTO aclentry(iaclentryid, fidacl, fidseid, igranted, " +
                "idenied, ioverridegranted, ioverridedenied) " + 
                "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})",
                    GetNextSecurityObjectId(acl.CreatorObject), acl.AclId, seidId,
                    (int)entry.Perm.Granted, (int)entry.Perm.Denied,
                    (int)entry.Perm.OverrideGranted, (int)entry.Perm.OverrideDenied);
        }

        void UpdateAclCache(Codice.CM.Server.Acl acl)
        {
            // A repository-server ACL goes to the repositories ACL cache. Repositories-trigger
            // ACLs are not cached at all. Every other creator goes to its repository's ACL cache.
            if (acl.CreatorObject is SOTRepositoryServer)
            {
                mRepositoriesAclCache.SetRepositoryServerAcl(acl);
                return;
            }

            if (acl.CreatorObject is SOTRepositoriesTrigger)
                return;

            CacheAcl(acl);
        }

        void CacheAcl(Codice.CM.Server.Acl acl)
        {
            SOT obj = acl.CreatorObject;

            if (obj is SOTRepository)
            {
                mRepoAclCache.GetCache(((SOTRepository)obj).RepId).SetAcl(acl);
                return;
            }

            if (obj is SOTRepObject)
            {
                mRepoAclCache.GetCache(((SOTRepObject)obj).RepId).SetAcl(acl);
                return;
            }

            // Reached only for a creator outside the four handled types.
            CmAssert.AssertTrue(false);
        }

        long GetNextSecurityObjectId(SOT obj)
        {
            // Server-scope object ids come from the repositories database and the rest from the
            // owning repository, so ids never cross scopes.
            if (obj is SOTRepositoryServer || obj is SOTRepositoriesTrigger)
                return mRepositoryQuery.GetNextRepositoriesObjectId();

            if (obj is SOTRepository)
                return mDataQuery.GetNextRepositoryObjectId(
                    ((SOTRepository)obj).RepId);

            return mDataQuery.GetNextRepositoryObjectId(
                    ((SOTRepObject)obj).RepId);
        }

        long GetNextAclId(SOT obj)
        {
            // ACL ids come from the same scope split as object ids, through the connection's
            // sequencer.
            if (obj is SOTRepositoryServer || obj is SOTRepositoriesTrigger)
                return mDataConn.Sequencer.GetNextRepositoriesAclId();

            if (obj is SOTRepository)
                return mDataConn.Sequencer.GetNextRepositoryAclId(
                    ((SOTRepository)obj).RepId);

            return mDataConn.Sequencer.GetNextRepositoryAclId(
                ((SOTRepObject)obj).RepId);
        }

        long GetOrCreateSeidForAclEntry(SOT creatorObject, SEID seid,
            SeidCache repositoriesSeidCache)
        {
            // A SEID not yet stored is created in the table of the creator's scope. DontForce is
            // passed on both paths.
            if (creatorObject is SOTRepositoryServer || 
                creatorObject is SOTRepositoriesTrigger)
            {
                return mSeidCreator.GetOrCreateRepositoriesSeid(seid, repositoriesSeidCache,
                    UserCreationControl.Active.DontForce);
            }

            RepId repId = GetRepId(creatorObject);

            // GetRepId casts to SOTRepository or SOTRepObject, so only those creator types reach
            // here.
            return mSeidCreator.GetOrCreateSeid(repId, seid,
                UserCreationControl.Active.DontForce);
        }

        RepId GetRepId(SOT creatorObject)
        {
            if (creatorObject is SOTRepository)
                return ((SOTRepository)creatorObject).RepId;

            return ((SOTRepObject)creatorObject).RepId;
        }

        DataConnection mDataConn;
        IRepositoryQuery mRepositoryQuery;
        IDataQuery mDataQuery;
        SeidStore mSeidCreator;
        SeidCache mRepositoriesSeidCache;
        RepositoriesAclCache mRepositoriesAclCache;
        RepositoryAclCache mRepoAclCache;
        RepositoryAclIdCache mRepositoryAclIdCache;

        static ILog mLog = LogManager.GetLogger("Security");
    }
}

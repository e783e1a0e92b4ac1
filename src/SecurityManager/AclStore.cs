/*
 * Reads, creates and updates the ACLs and owners of security objects through one shared instance
 * obtained with Get. Each read chooses a query by the runtime type of the SOT. Without a known ACL
 * id, the lookup goes by object and runs under a lock on the instance. With a known id, it goes
 * straight to that repository ACL. A missing ACL becomes a CmException carrying "ACL_NOT_FOUND".
 * Clear drops the data-store ACL cache and the permission cache together: for all repositories
 * when given server or trigger objects, and for one repository otherwise.
 */
using System;

using Codice.Audit;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using SecurityManager.CheckPerm;

namespace SecurityManager
{
    // AclStore Methods
    public class AclStore
    {
        /// <summary>
        /// Created by Get on first use; the private constructor leaves Get as the only way to
        /// obtain an instance.
        /// </summary>
        private static AclStore mInstance = null;
        /// <summary>
        /// Sentinel for "ACL id not known"; GetAcl treats it the same as -1 and looks the ACL up by
        /// object rather than by id.
        /// </summary>
        private const long UNKNOWN_ACL_ID = -999999;

        private AclStore() { }

        /// <summary>
        /// Returns the shared instance, creating it on the first call, so every caller also shares
        /// the lock that GetAcl takes on it.
        /// </summary>
        internal static AclStore Get()
        {
            if (mInstance == null)
            {
                mInstance = new AclStore();
            }
            return mInstance;
        }

        ///<summary>
        ///Return the ACL associated with a SOT object
        ///</summary>
        internal Acl GetAcl(SOT obj)
        {
            return GetAcl(obj, UNKNOWN_ACL_ID);
        }

        ///<summary>
        ///Return the ACL associated with a SOT object. A performance optimization is used in case the
        ///acl id is passed
        ///</summary>
        internal Acl GetAcl(SOT obj, long aclId)
        {
            Acl acl = null;
            // Either sentinel sends the lookup through the per-object queries. Any other value is
            // taken as a real ACL id: GetAcl(repObj, 42) reads ACL 42 of the object's repository
            // without using the object id.
            if (aclId == UNKNOWN_ACL_ID || aclId == -1)
            {
                // Lookups by object are serialized on the singleton; lookups by id take no lock.
                lock (this)
                {
                    acl = DoGetAcl(obj);
                }
            }
            else
            {
                acl = DoGetAcl(obj, aclId);
            }

            if (acl == null)
            {
                string objectDesc = DescFromSOT.GetDesc(obj);
                mLog.ErrorFormat("Object {0} doesn't have an associated ACL", objectDesc);
            }

            return acl;
        }

        /// <summary>
        /// The first type test that matches decides the query, in the order server, repository,
        /// trigger, repository object. CheckAclNotNull turns a null result into an exception, so
        /// callers get either an ACL or a throw.
        /// </summary>
        Acl DoGetAcl(SOT sot)
        {
            Acl acl = null;
            
            IAclQuery aclQuery = DataQueryFactory.GetAclQuery();

            if (sot is SOTRepositoryServer)
            {
                acl = aclQuery.GetRepositoryServerAcl();
            }
            else if (sot is SOTRepository)
            {
                SOTRepository sotrep = (SOTRepository)sot;
                acl = aclQuery.GetRepositoryAcl(sotrep.RepId);
            }
            else if (sot is SOTRepositoriesTrigger)
            {
                SOTRepositoriesTrigger sotTrigger = (SOTRepositoriesTrigger)sot;
                acl = aclQuery.GetTriggerAcl(sotTrigger.ObjId);
            }
            else if (sot is SOTRepObject)
            {
                SOTRepObject sotRepObject = (SOTRepObject) sot;
                acl = aclQuery.GetRepObjectAcl(sotRepObject.RepId, sotRepObject.ObjId);
            }
            else
            {
                CmAssert.AssertTrue(false);
            }
            
            CheckAclNotNull(acl, sot, -1);
            return acl;
        }

        /// <summary>
        /// Same dispatch as the object lookup, except that repository objects read ACL aclId of
        /// their repository through GetRepAcl, and triggers are not among the handled types. aclId
        /// is passed on so a not-found error names the id.
        /// </summary>
        Acl DoGetAcl(SOT sot, long aclId)
        {
            Acl acl = null;
            
            if (sot is SOTRepositoryServer)
            {
                acl = DataQueryFactory.GetAclQuery().GetRepositoryServerAcl();
            }
            else if (sot is SOTRepository)
            {
                acl = DataQueryFactory.GetAclQuery().GetRepositoryAcl(((SOTRepository)sot).RepId);
            }
            else if (sot is SOTRepObject)
            {
                SOTRepObject sotRepObject = (SOTRepObject) sot;
                acl = DataQueryFactory.GetAclQuery().GetRepAcl(sotRepObject.RepId, aclId);
            }
            else
            {
                CmAssert.AssertTrue(false);
            }
            
            CheckAclNotNull(acl, sot, aclId);
            return acl;
        }

        /// <summary>
        /// Only writes the ACL; no cache is cleared here, so callers such as Inheritance call Clear
        /// afterwards.
        /// </summary>
        internal void UpdateAcl(SOT obj, Acl acl)
        {
            DataStoreFactory.GetAclStore().UpdateAcl(acl);
        }

        /// <summary>
        /// The id handed to UpdateObjectAcl is read from acl after the store's CreateAcl returns,
        /// so the object is pointed at whatever id the store left on that Acl.
        /// </summary>
        internal void CreateAcl(SOT obj, Acl acl)
        {
            DataStoreFactory.GetAclStore().CreateAcl(acl);
            UpdateObjectAcl(obj, acl.AclId);
        }

        /// <summary>
        /// Only repository objects and triggers can have their ACL reference changed. Each handled
        /// case returns early, so the assertion is reached only for other SOT types such as a
        /// repository or the server.
        /// </summary>
        internal void UpdateObjectAcl(SOT obj, long aclId)
        {
            if (obj is SOTRepObject)
            {
                SOTRepObject sotRepObject = (SOTRepObject)obj;
                DataStoreFactory.GetAclStore().UpdateRepObjectAcl(sotRepObject.RepId, sotRepObject.ObjId, aclId);
                return;
            }

            if (obj is SOTRepositoriesTrigger)
            {
                SOTRepositoriesTrigger sotTrigger = (SOTRepositoriesTrigger)obj;
                DataStoreFactory.GetAclStore().UpdateTriggerAcl(sotTrigger.ObjId, aclId);
                return;
            }

            CmAssert.AssertTrue(false);
        }

        internal void Clear(SOT obj)
        {
            // Server and trigger ACLs are not tied to one repository, so the whole repositories
            // ACL cache and the whole permission cache are dropped.
            if (obj is SOTRepositoryServer
                || obj is SOTRepositoriesTrigger)
            {
                mLog.Debug("The repositories acl cache was cleared");

                DataStoreFactory.GetAclStore().CleanRepositoriesAclCache();
                PermissionCache.Get().Clear();

                return;
            }

            // Only repositories and repository objects carry a RepId; any other type yields
            // RepId.Invalid, which the assertion rejects.
            RepId repId = GetRepIdFromSot(obj);
            CmAssert.AssertTrue(!repId.Equals(RepId.Invalid));

            mLog.DebugFormat("The rep_{0} acl cache was cleared", repId);

            DataStoreFactory.GetAclStore().CleanAclCache(repId);
            // The flag tells the permission cache whether the repository itself was the object, as
            // opposed to one object inside it.
            PermissionCache.Get().ClearRepository(repId, obj is SOTRepository);
        }

        static RepId GetRepIdFromSot(SOT obj)
        {
            if (obj is SOTRepository)
                return ((SOTRepository)obj).RepId;

            if (obj is SOTRepObject)
                return ((SOTRepObject)obj).RepId;

            return RepId.Invalid;
        }

        public void ClearForTesting()
        {
            PermissionCache.Get().Clear();

            DataStoreFactory.GetAclStore().CleanAclCachesForTesting();
        }

        /// <summary>
        /// Returns the count reported by the owner store, or -1 when the SOT type is not one of the
        /// three handled. Each handled case writes an UpdateAction audit entry after the store
        /// call.
        /// </summary>
        internal long SetObjectOwner(SOT obj, SEID owner)
        {
            long numChanged = -1;

            if (obj is SOTRepositoryServer)
            {
                numChanged = DataStoreFactory.GetOwnerStore().SetRepositoryServerOwner(owner);

                Log.Write(AuditEvent.UpdateAction,
                          RepId.Invalid,
                          "Repository server owner set to '{0}'", owner.Data);
            }
            else if (obj is SOTRepository)
            {
                SOTRepository sotRep = (SOTRepository)obj;

                numChanged = DataStoreFactory.GetOwnerStore().SetRepositoryOwner(sotRep.RepId, owner);

                // Repository info is read only to put the repository name into the audit text.
                RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(sotRep.RepId);
                Log.Write(AuditEvent.UpdateAction,
                          sotRep.RepId,
                          "Repository '{0}' ({1}) owner set to '{2}'", repInfo.Name, sotRep.RepId, owner.Data);
            }
            else if (obj is SOTRepObject)
            {
                SOTRepObject sotObj = (SOTRepObject)obj;

                numChanged = DataStoreFactory.GetOwnerStore().SetRepObjectOwner(sotObj.RepId, sotObj.ObjId, owner);

                Log.Write(AuditEvent.UpdateAction,
                          sotObj.RepId,
                          "Object {0}: owner set to '{1}'", sotObj.ObjId, owner.Data);
            }
            else
            {
                CmAssert.AssertTrue(false);
            }

            return numChanged;
        }
        /// <summary>
        /// Returns quietly when an ACL was found; otherwise it logs at debug level and throws.
        /// aclId -1 marks an object lookup, so no id is appended; with aclId 42 the detail becomes
        /// "&lt;desc&gt; (42)".
        /// </summary>
        private void CheckAclNotNull(Acl baseAcl, SOT obj, long aclId)
        {
            if (baseAcl != null)
                return;

            string desc = DescFromSOT.GetDesc(obj);

            if (aclId != -1)
                desc = string.Format("{0} ({1})", desc, aclId);

            mLog.DebugFormat("The acl for the object {0} hasn't been found.", desc);

            throw new CmException("ACL_NOT_FOUND", desc);
        }

        /// <summary>
        /// Logger shared by every method here; it is also the "Security" logger that AuthPerCall
        /// uses.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}

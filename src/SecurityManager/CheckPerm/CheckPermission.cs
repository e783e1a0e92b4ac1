/*
 * Answers permission checks for repository objects, other SOT objects and paths, combining ACL,
 * owner and group lookups from injected retrievers with a per-object, per-user permission cache.
 * Each public check follows the same order. An object id of -1 passes at once; in an import
 * context the call's author seid is created in the repository; git server calls pass; then the
 * user's login is checked. After that a cached permission is used if present, or else it is
 * computed from the ACL and owner and stored. Path checks build their ACL from the secured paths
 * related to the path, falling back to the repository ACL and merging in the branch ACL, and throw
 * instead of returning false. Every denial is logged and written to the audit log.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm
{
    public class CheckPermission
    {
        /// <summary>
        /// The combined permission built here, with ALL_PERMISSIONS plus obliterate and
        /// advancedquery granted, is what administrators receive in CheckPath.
        /// </summary>
        public CheckPermission(
            IAclRetriever aclRetriever, IPermissionSeidRetriever seidRetriever,
            ISecuredPathRetriever securedPathRetriever, PermissionCalculator permCalculator)
        {
            mAclRetriever = aclRetriever;
            mSeidRetriever = seidRetriever;
            mCalculator = permCalculator;
            mSecuredPathRetriever = securedPathRetriever;

            mAllPermissions = new Permission();
            mAllPermissions.AddGranted(Permissions.ALL_PERMISSIONS);
            mAllPermissions.AddGranted(Permissions.obliterate);
            mAllPermissions.AddGranted(Permissions.advancedquery);
        }

        /// <summary>
        /// Variant with no known owner, so the owner is fetched from the retriever on a cache miss.
        /// </summary>
        public bool CheckSOT(
            SOT sot, SEID seid, Permissions permissions)
        {
            return CheckSOT(sot, null, seid, permissions);
        }

        public bool CheckSOT(
            SOT sot, SEID sotOwner, SEID seid, Permissions permissions)
        {
            if (CheckPermissionContext(sot))
                return true;

            if (CmCallContext.Current.IsImportCtx())
                CreateImportAuthor(sot);

            if (IsGitServerCall())
                return true;

            // Login eligibility is checked before the cache lookup, so a cached permission never
            // skips it.
            CheckUserCanLogin(seid);

            Permission permission = PermissionCache.Get().GetSotPermission(sot, seid);
            if (permission == null)
            {
                // The administrator test runs only on a cache miss, and its true result is not
                // cached, so each uncached call by an administrator asks the retriever again.
                if (mSeidRetriever.IsAdministrator(seid))
                    return true;

                Acl sotAcl = mAclRetriever.GetAcl(sot);

                permission = GetPermission(
                    sot, seid, sotOwner != null ? sotOwner : mSeidRetriever.GetOwner(sot), sotAcl);
            }

            return Check(sot, seid, permission, permissions);
        }

        /// <summary>
        /// Same sequence as CheckSOT, with the SOT built from repository and object id and with
        /// both owner and ACL fetched from the retrievers.
        /// </summary>
        public bool CheckRepObject(
            RepId repId, long objId, SEID seid, Permissions permissions)
        {
            SOTRepObject sot = new SOTRepObject(repId, objId);

            if (CheckPermissionContext(sot))
                return true;

            if (CmCallContext.Current.IsImportCtx())
                CreateImportAuthor(sot);

            if (IsGitServerCall())
                return true;

            CheckUserCanLogin(seid);

            Permission permission = PermissionCache.Get().GetSotPermission(sot, seid);
            if (permission == null)
            {
                if (mSeidRetriever.IsAdministrator(seid))
                    return true;

                SEID objOwner = mSeidRetriever.GetOwner(sot);
                Acl objAcl = mAclRetriever.GetAcl(sot);

                permission = GetPermission(sot, seid, objOwner, objAcl);
            }

            return Check(sot, seid, permission, permissions);
        }

        /// <summary>
        /// Variant for callers that already know the owner and ACL id; the ACL is fetched by that
        /// id, and the owner is used as given.
        /// </summary>
        public bool CheckRepObject(
            RepId repId, long objId, SEID objOwner, long aclId, SEID seid, Permissions permissions)
        {
            SOTRepObject sot = new SOTRepObject(repId, objId);

            if (CheckPermissionContext(sot))
                return true;

            if (CmCallContext.Current.IsImportCtx())
                CreateImportAuthor(sot);

            if (IsGitServerCall())
                return true;

            CheckUserCanLogin(seid);

            Permission permission = PermissionCache.Get().GetSotPermission(sot, seid);
            if (permission == null)
            {
                if (mSeidRetriever.IsAdministrator(seid))
                    return true;

                Acl objAcl = mAclRetriever.GetAcl(sot, aclId);

                permission = GetPermission(sot, seid, objOwner, objAcl);
            }

            return Check(sot, seid, permission, permissions);
        }

        /// <summary>
        /// Batch check whose lists are parallel: index i of objIds, objOwners and aclIds describes
        /// one object. For example, objIds [-1, 7] gives [true, result for 7]. When every id is -1
        /// the login check never runs, and because All is true on an empty list, empty input
        /// returns an empty list.
        /// </summary>
        public List<bool> CheckRepObjects(
            RepId repId, List<long> objIds, List<SEID> objOwners, List<long> aclIds, SEID seid, Permissions permissions)
        {
            bool bAllContext = Enumerable.All(objIds, id => id == -1);
            if (bAllContext)
                return BuildListOfTrueValues(objIds.Count);

            // Import author creation runs once for the repository rather than once per object.
            if (CmCallContext.Current.IsImportCtx())
                CreateImportAuthorForRepId(repId);

            if (IsGitServerCall())
                return BuildListOfTrueValues(objIds.Count);

            CheckUserCanLogin(seid);

            // The administrator test is made once for the whole batch, so the per-object helper
            // below does not repeat it.
            if (mSeidRetriever.IsAdministrator(seid))
                return BuildListOfTrueValues(objIds.Count);

            List<bool> checkResults = new List<bool>(objIds.Count);

            for (int i = 0; i < objIds.Count; i++)
            {
                if (objIds[i]==-1)
                {
                    checkResults.Add(true);
                    continue;
                }

                checkResults.Add(
                    CheckPermissionForRepObject(
                        new SOTRepObject(repId, objIds[i]), objOwners[i], aclIds[i], seid, permissions));
            }
            return checkResults;
        }

        /// <summary>
        /// Cache-then-compute lookup for one batch entry; it assumes the caller has already handled
        /// login, -1 ids and administrators.
        /// </summary>
        bool CheckPermissionForRepObject(
            SOTRepObject sot, SEID objOwner, long objAcl, SEID seid, Permissions permissions)
        {
            Permission permission = PermissionCache.Get().GetSotPermission(sot, seid);
            if (permission == null)
            {
                Acl objAclInstance = mAclRetriever.GetAcl(sot, objAcl);

                permission = GetPermission(sot, seid, objOwner, objAclInstance);
            }

            return Check(sot, seid, permission, permissions);
        }

        /// <summary>
        /// Returns normally when access is granted and throws CmPathSecurityException naming the
        /// missing flags when it is not. The cache is not read here, although GetPermission still
        /// stores the computed result.
        /// </summary>
        public void CheckPath(
            SOTPath sot, SEID seid,
            Permissions permissions, Acl brAcl, SEID brOwner, bool bIgnoreCase)
        {
            if (CheckPermissionContext(sot))
                return;

            if (CmCallContext.Current.IsImportCtx())
                CreateImportAuthor(sot);

            if (IsGitServerCall())
                return;

            CheckUserCanLogin(seid);

            Acl spAcl = GetAclForPath(sot, bIgnoreCase);

            // if no spAcl, check permissions on repo level
            if (spAcl == null)
            {
                // Without any related secured path, the path is judged by the repository's ACL.
                spAcl = mAclRetriever.GetAcl(new SOTRepository(sot.RepId));
                // Cloning means the Merge below works on the clone rather than on the Acl instance
                // returned by the retriever.
                spAcl = spAcl.Clone() as Acl;
            }

            // The branch ACL, when given, is merged into whichever ACL was chosen.
            if (brAcl != null)
                spAcl.Merge(brAcl);

            Permission perm;
            if (mSeidRetriever.IsAdministrator(seid))
                perm = mAllPermissions;
            else
                perm = GetPermission(sot, seid, brOwner, spAcl);

            if (Check(sot, seid, perm, permissions))
                return;

            // Recomputes which of the requested flags were not granted so that the exception can
            // name them.
            Permissions permsNotGranted;
            perm.Check(permissions, out permsNotGranted);
            throw new CmPathSecurityException(permsNotGranted.ToString(), sot.Path, sot.RepId);
        }

        public Acl GetBranchAcl(RepId repId, long brId)
        {
            SOTRepObject sot = new SOTRepObject(repId, brId);

            return mAclRetriever.GetAcl(sot);
        }

        public SEID GetBranchOwner(RepId repId, long brId)
        {
            SOTRepObject sot = new SOTRepObject(repId, brId);

            return mSeidRetriever.GetOwner(sot);
        }

        Acl GetAclForPath(SOTPath sot, bool bIgnoreCase)
        {
            IList<SecuredPathInfo> relatedSPList =
                mSecuredPathRetriever.GetRelatedSecuredPaths(
                    sot.RepId, sot.BrId, bIgnoreCase, sot.Path);

            return SecuredPathAclCalculator.GetAclForSecuredPaths(relatedSPList, mAclRetriever);
        }

        void CheckUserCanLogin(SEID seid)
        {
            mSeidRetriever.CheckUserCanLogin(seid);
        }

        /// <summary>
        /// Permissions are calculated for the user together with the seids that
        /// SeidsToCheckPermissions derives from the user and the owner, and the result is cached
        /// under the object and user that were asked about.
        /// </summary>
        Permission GetPermission(
            SOT obj, SEID seid, SEID objectOwner, Acl objAcl)
        {
            List<SEID> seids = SeidsToCheckPermissions.Get(seid, objectOwner, mSeidRetriever);

            Permission permission = mCalculator.GetPermission(objAcl, seids);
            PermissionCache.Get().AddSotPermission(obj, seid, permission);

            return permission;
        }

        /// <summary>
        /// A null permission always denies. In a get-info-set-perm context, a request for exactly
        /// view or exactly read also passes when chgperm is granted; combined flag requests get no
        /// such fallback. Any denial that reaches the end is logged and audited.
        /// </summary>
        bool Check(SOT obj, SEID seid, Permission perm, Permissions permissions)
        {
            if (perm == null)
                return false;

            bool bValid = perm.Check(permissions);
            if (bValid)
                return true;

            if (CmCallContext.Current.IsGetInfoSetPermCtx())
            {
                if (permissions == Permissions.view
                    || permissions == Permissions.read)
                    bValid = perm.Check(Permissions.chgperm);
                if (bValid)
                    return true;
            }

            LogAccessDenied(obj, seid, permissions);
            return false;
        }

        /// <summary>
        /// Repository objects with id -1 are treated as permitted without any lookup.
        /// </summary>
        bool CheckPermissionContext(SOT obj)
        {
            if (obj is SOTRepObject && ((SOTRepObject)obj).ObjId == -1)
                return true;

            return false;
        }

        bool IsGitServerCall()
        {
            return PlasticPipe.Server.CallLog.IsGitServerCall();
        }

        /// <summary>
        /// Repository-level SOTs and objects whose repository id cannot be derived are skipped.
        /// </summary>
        void CreateImportAuthor(SOT obj)
        {
            if (obj is SOTRepository)
                return;

            RepId repId = GetSOTRepId(obj);
            if (obj == null || repId.Equals(RepId.Invalid))
                return;

            CreateImportAuthorForRepId(repId);
        }

        /// <summary>
        /// Makes sure the call's author exists as a seid in the repository. An existing seid is
        /// left alone, an active user is created as an active seid for import, and anyone else is
        /// created as an inactive seid.
        /// </summary>
        void CreateImportAuthorForRepId(RepId repId)
        {
            SEID seid = CmCallContext.Current.GetAuthor();

            if (Codice.CM.Data.DataQueryFactory.GetSeidQuery().
                RepositorySeidExists(repId, seid))
                return;

            if (Codice.CM.Data.SeidActivatorFactory.Get().IsActiveUser(seid))
            {
                Codice.CM.Data.DataStoreFactory.GetSeidStore().
                    CreateActiveSeidForImport(repId, seid);
                return;
            }

            Codice.CM.Data.DataStoreFactory.GetSeidStore().
                CreateInactiveSeid(repId, seid);
        }

        /// <summary>
        /// Only repository objects and paths carry a repository id; every other SOT yields
        /// RepId.Invalid.
        /// </summary>
        static RepId GetSOTRepId(SOT obj)
        {
            if (obj is SOTRepObject)
                return ((SOTRepObject)obj).RepId;

            if (obj is SOTPath)
                return ((SOTPath)obj).RepId;

            return RepId.Invalid;
        }

        /// <summary>
        /// Writes the denial both to the Security log, with the seid data, and to the audit log
        /// under the repository id that DescFromSOT reports.
        /// </summary>
        void LogAccessDenied(SOT obj, SEID seid, Permissions permissions)
        {
            RepId repId;
            string desc = DescFromSOT.GetDesc(obj, out repId);

            mLog.WarnFormat("Access denied. Object {0}. SEID {1}. Permissions {2}", desc, seid.Data, permissions.ToString());
            Codice.Audit.Log.Write(
                Codice.Audit.Events.SecurityError,
                repId,
                "Access denied to object '{0}', operation '{1}'", desc, permissions);
        }

        static List<bool> BuildListOfTrueValues(int count)
        {
            List<bool> values = new List<bool>(count);
            for (int i = 0; i < count; i++)
                values.Add(true);

            return values;
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");

        /// <summary>
        /// Fetches an object's ACL, either by the object alone or by the object and a known ACL id.
        /// </summary>
        public interface IAclRetriever
        {
            Acl GetAcl(SOT sot);
            Acl GetAcl(SOT sot, long aclId);
        }

        /// <summary>
        /// Supplies owners, login checks, administrator and owner tests, and group membership for
        /// seids.
        /// </summary>
        public interface IPermissionSeidRetriever
        {
            SEID GetOwner(SOT obj);
            void CheckUserCanLogin(SEID seid);
            bool IsAdministrator(SEID seid);
            bool IsOwner(SEID objectOwner, SEID ownerToCheck);
            IList<SEID> GetSEIDGroups(SEID seid);
        }

        /// <summary>
        /// Lists secured paths related to a single path, or to a whole branch.
        /// </summary>
        public interface ISecuredPathRetriever
        {
            IList<SecuredPathInfo> GetRelatedSecuredPaths(RepId repId, long brId, bool bIgnoreCase, string path);
            IList<SecuredPathInfo> GetRelatedSecuredPaths(RepId repId, long brId);
        }

        IAclRetriever mAclRetriever;
        IPermissionSeidRetriever mSeidRetriever;
        PermissionCalculator mCalculator;
        ISecuredPathRetriever mSecuredPathRetriever;
        Permission mAllPermissions;
    }
}

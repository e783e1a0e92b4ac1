/*
 * Exposes the server's security operations to remote callers: ACLs, inheritance, ownership, member
 * lookup, user activation, password change, login SEIDs and secured paths. Most object operations
 * follow the same path. SotFromObjInfo turns the incoming ObjectInfo into a SOT, and the calling
 * user's right is checked through the ICheckSOTPermission from SecurityFactory. A denial raises
 * the exception built by NewSecurityAclException; otherwise a SecurityFactory component does the
 * work and the result is logged. Secured-path edits also need chgperm on the listed branches, or
 * on the repository when none are listed, and are rejected when an equivalent path already exists.
 * SetLdapAuthPerCall must supply the per-call helper before GetSEID is used.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using static Codice.CM.Server.SystemRunner;
using Codice.LogWrapper;

using SecurityManager.License;
using Codice.CM.Interfaces;
using System.Collections.Generic;
using Codice.CM.Data;
using Codice.CM.Server.UpProvider;
using SecurityManager.Tokens;

namespace SecurityManager
{
    public class SecurityHandler : MarshalByRefObject, IChain, ICmService, ISecurityHandler, ISecurityHandlerService
    {
        /// <summary>
        /// Returning null gives this remoted object an infinite lease, so remoting does not release
        /// the handler while the server is running.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        void ISecurityHandlerService.SetLdapAuthPerCall(ILdapAuthPerCallControl ctl)
        {
            // The `as` cast keeps the control only when it is an LdapAuthPerCall; any other
            // implementation leaves the field null, and GetSEID then dereferences it without a
            // check.
            mLdapAuthPerCall = ctl as LdapAuthPerCall;
        }

        void IChain.Chain(
            object dst, string interfaceName)
        {
            // Only the first target offered for the "ISecurityHandler" interface is kept; later
            // offers, and targets for any other interface name, are ignored.
            if ((interfaceName == "ISecurityHandler") && (mChained == null))
                mChained = (ISecurityHandler)dst;
        }

        void ICmService.SetGarage(ServiceGarage garage)
        {
        }

        void ICmService.InitService()
        {
            // Repeated calls do nothing. The flag is set before the license check, so a second
            // call returns early even when the first found no floating license.
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;

            int nMaxLogged, nLeaseExpirationMinutes;
            // With a floating license, one FloatingLicenseControl instance is handed to both
            // UserCreationControl and SecurityFactory, so both share a single user limit and lease
            // time. With any other license nothing is created and the field stays null.
            if (LicenseFeaturesChecker.IsFloatingLicense(
                    out nMaxLogged, out nLeaseExpirationMinutes))
            {
                mLog.InfoFormat("Initializing floating license. {0} users. {1} min lease",
                    nMaxLogged, nLeaseExpirationMinutes);

                mFloatingLicenseControl = new FloatingLicenseControl(
                    nMaxLogged, nLeaseExpirationMinutes);

                UserCreationControl.InitForFloatingLicense(mFloatingLicenseControl);

                SecurityFactory.SetFloatingLicenseControl(mFloatingLicenseControl);
            }
        }

        void ICmService.ShutdownService()
        {
            // The initialized flag is not reset here, so a later InitService call on the same
            // instance will not run the license setup again.
            SecurityFactory.Shutdown();
        }

        void ISecurityHandler.SetPermissions(
            ObjectInfo objInfo, SEID seid,
            Permissions granted, Permissions denied,
            Permissions overrideGranted, Permissions overrideDenied)
        {
            // ACLs cannot be set on revisions or items; these are rejected before any permission
            // lookup. For every other object the caller needs chgperm on the object, and the four
            // permission sets go unchanged to the changer for the given SEID.
            if (objInfo is RevisionInfo || objInfo is ItemInfo)
                throw new CmException("CANT_SET_ACL_ITEMS_REVS");

            SOT sot = SotFromObjInfo.Get(objInfo);

            if (!CheckChgPermPermission(sot))
                throw NewSecurityAclException(sot, "chgperm");

            SecurityFactory.GetPermissionChanger().SetPermissions(
                sot,
                seid,
                granted,
                denied,
                overrideGranted,
                overrideDenied);

            mLog.InfoFormat("Permissions set. Granted {0}. Denied {1}. User {2}. Object {3}",
                granted, denied, seid.Data, DescFromSOT.GetDesc(sot));
        }

        void ISecurityHandler.RemovePermissions(
            ObjectInfo objInfo,
            SEID seid)
        {
            SOT sot = SotFromObjInfo.Get(objInfo);

            // A null SOT means the object type has no security mapping; it is reported as a read
            // denial rather than as an argument error.
            if (sot == null)
                throw NewSecurityAclException(sot, "read");

            if (!GetCheckPerm().CheckSOTPermission(sot, Permissions.chgperm))
                throw NewSecurityAclException(sot, "chgperm");

            SecurityFactory.GetPermissionChanger().RemovePermissions(
                sot, seid);

            mLog.InfoFormat("Permissions removed. User {0}. Object {1}",
                seid.Data, DescFromSOT.GetDesc(sot));
        }

        void ISecurityHandler.CalculateAcl(
            ObjectInfo objInfo,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            SOT sot = SotFromObjInfo.Get(objInfo);

            if (sot == null)
                throw NewSecurityAclException(sot, "read");

            // Reading an ACL needs only read on the object. The work is done by the private
            // CalculateAcl overload, and the logged ACL id comes from the aclInfo that it fills
            // in.
            if (!GetCheckPerm().CheckSOTPermission(sot, Permissions.read))
                throw NewSecurityAclException(sot, "read");

            CalculateAcl(sot, out aclInfo, out calculatedPermissions, out bIsOwner);

            mLog.InfoFormat("Get ACL. Object {0}. ACL ID {1}", DescFromSOT.GetDesc(sot), aclInfo.AclId);
        }

        void ISecurityHandler.RemoveInheritance(
            ObjectInfo objInfo,
            bool bCopy)
        {
            // The repository server and triggers can never drop inheritance.
            if (objInfo is RepositoryServerInfo || objInfo is TriggerInfo)
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");

            SOT sot = SotFromObjInfo.Get(objInfo);

            bool bHasPermission = false;

            // Repositories are checked as a SOT. Objects inside a repository are checked by
            // repository id and object id through CheckRepObjectPermission. Any other type is
            // refused.
            if (objInfo is RepositoryInfo)
            {
                bHasPermission = GetCheckPerm().CheckSOTPermission(sot, Permissions.chgperm);
            }
            else if (objInfo is ObjectInRepInfo)
            {
                ObjectInRepInfo objInRepInfo = objInfo as ObjectInRepInfo;
                bHasPermission = GetCheckPerm().CheckRepObjectPermission(
                    objInRepInfo.RepId, objInRepInfo.Id, Permissions.chgperm);
            }
            else
            {
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");
            }

            if (!bHasPermission)
                throw NewSecurityAclException(sot, "chgperm");

            // bCopy is passed unchanged to the inheritance component, which decides what copying
            // means.
            SecurityFactory.GetInheritance().RemoveInheritance(sot, bCopy);

            mLog.InfoFormat("Remove inheritance. Object {0}. Copying {1}",
                DescFromSOT.GetDesc(sot), bCopy.ToString());
        }

        void ISecurityHandler.AddInheritance(
            ObjectInfo objInfo,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions)
        {
            // Checks before any permission lookup: the server itself never takes a parent, a
            // repository may inherit only from the repository server, and an object may not
            // inherit from itself as judged by Equals.
            if (objInfo is RepositoryServerInfo)
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");

            if (objInfo is RepositoryInfo &&
                !(parentAclOwnerObj is RepositoryServerInfo))
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");

            if (objInfo.Equals(parentAclOwnerObj))
                throw new CmSecurityException("SECURITY_CANT_INHERIT_ITSELF");

            SOT testChildOnSOT = SotFromObjInfo.Get(objInfo);

            if (!GetCheckPerm().CheckSOTPermission(testChildOnSOT, Permissions.chgperm))
                throw NewSecurityAclException(testChildOnSOT, "chgperm");

            SOT parentOnSOT = SotFromObjInfo.Get(parentAclOwnerObj);

            // A missing read right on the parent is reported against the child's SOT, so the
            // message names the child rather than the parent.
            if (!GetCheckPerm().CheckSOTPermission(parentOnSOT, Permissions.read))
                throw NewSecurityAclException(testChildOnSOT, "read");

            SecurityFactory.GetInheritance().AddInheritance(
                testChildOnSOT, parentOnSOT, bClearPermissions);

            mLog.InfoFormat(
                "Add inheritance. Object {0}. Parent {1}. Clear permissions {2}",
                DescFromSOT.GetDesc(testChildOnSOT), DescFromSOT.GetDesc(parentOnSOT), bClearPermissions.ToString());
        }

        void ISecurityHandler.ReplaceInheritance(
            ObjectInfo objInfo,
            ObjectInfo src,
            ObjectInfo dst)
        {
            SOT childSOT = SotFromObjInfo.Get(objInfo);

            // Replacing parent src with dst needs chgperm on the child and read on both parents. A
            // denial on either parent is reported with the child's description.
            if (!GetCheckPerm().CheckSOTPermission(childSOT, Permissions.chgperm))
                throw NewSecurityAclException(childSOT, "chgperm");

            SOT srcSOT = SotFromObjInfo.Get(src);

            if (!GetCheckPerm().CheckSOTPermission(srcSOT, Permissions.read))
                throw NewSecurityAclException(childSOT, "read");

            SOT dstSOT = SotFromObjInfo.Get(dst);

            if (!GetCheckPerm().CheckSOTPermission(dstSOT, Permissions.read))
                throw NewSecurityAclException(childSOT, "read");

            SecurityFactory.GetInheritance().ReplaceInheritance(
                childSOT, srcSOT, dstSOT);

            mLog.InfoFormat("Replace inheritance. Object {0}. Src {1}. Dst {2}",
                DescFromSOT.GetDesc(childSOT), DescFromSOT.GetDesc(srcSOT), DescFromSOT.GetDesc(dstSOT));
        }

        long ISecurityHandler.SetOwner(ObjectInfo objInfo, SEID owner)
        {
            SOT sot = SotFromObjInfo.Get(objInfo);

            // Changing the owner needs the dedicated chgowner right, not chgperm.
            if (!GetCheckPerm().CheckSOTPermission(sot, Permissions.chgowner))
                throw NewSecurityAclException(sot, "chgowner");

            long ownerId = SecurityFactory.GetOwner().SetOwner(sot, owner);

            // A secured path also keeps its owner id and SEID on its own record. The passed info
            // object is therefore updated in place and written back, with null passed for the
            // branch entries.
            if (objInfo is SecuredPathInfo)
            {
                SecuredPathInfo spi = objInfo as SecuredPathInfo;
                spi.FIdOwner = ownerId;
                spi.Owner = owner;
                DataStoreFactory.GetSecuredPathStore().UpdateSecuredPath(spi, null);
            }

            mLog.InfoFormat("Set owner. Object {0}. Owner {1}. OwnerID: {2}",
                DescFromSOT.GetDesc(sot), owner.Data, ownerId);

            return ownerId;
        }

        SEID ISecurityHandler.GetOwner(ObjectInfo objInfo)
        {
            SOT sot = SotFromObjInfo.Get(objInfo);

            // Reading the owner needs only read, unlike SetOwner, which needs chgowner.
            if (!GetCheckPerm().CheckSOTPermission(sot, Permissions.read))
                throw NewSecurityAclException(sot, "read");

            mLog.InfoFormat("Get owner. {0}", DescFromSOT.GetDesc(sot));

            return SecurityFactory.GetOwner().GetOwner(sot);
        }

        /// <summary>
        /// Both overloads check the user of the current call, as ICheckSOTPermission does.
        /// </summary>
        bool ISecurityHandler.CheckPermission(object obj, SEID seid, Permissions permissions)
        {
            // The cast throws InvalidCastException when obj is not a SOT.
            return GetCheckPerm().CheckSOTPermission((SOT)obj, permissions);
        }

        bool ISecurityHandler.CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions)
        {
            return GetCheckPerm().CheckSOTPermission(SotFromObjInfo.Get(obj), permissions);
        }

        SecurityMember[] ISecurityHandler.GetSecurityMembers(
            string pattern)
        {
            // These member lookups pass the pattern or name straight to the user component; this
            // class makes no permission check for them.
            return SecurityFactory.GetUser().GetSecurityMembers(pattern);
        }

        SecurityMember[] ISecurityHandler.GetUsers(
            string pattern)
        {
            return SecurityFactory.GetUser().GetUsers(pattern);
        }

        SecurityMember[] ISecurityHandler.GetGroups(
            string pattern)
        {
            return SecurityFactory.GetUser().GetGroups(pattern);
        }

        SecurityMember ISecurityHandler.GetSecurityMemberFromName(
            string name)
        {
            return SecurityFactory.GetUser().GetSecurityMemberFromName(name);
        }

        SEID[] ISecurityHandler.GetActiveUsers()
        {
            // Both lists are computed by UserCreationControl using the activator currently
            // returned by SeidActivatorFactory.
            return UserCreationControl.GetActiveUsers(
                SeidActivatorFactory.Get());
        }

        SEID[] ISecurityHandler.GetInactiveUsers()
        {
            return UserCreationControl.GetInactiveUsers(
                SeidActivatorFactory.Get());
        }

        int ISecurityHandler.GetMaxUserNumber()
        {
            // The limit comes from the server settings, not from the floating license control.
            return ServerSettings.Get().GetMaxUserNumber();
        }

        void ISecurityHandler.ActivateUser(
            SEID seid)
        {
            // Only administrators may activate users; the caller is taken from CmCallContext, not
            // from a parameter. The exception carries the target's name, or its raw SEID data when
            // the name cannot be resolved.
            if (!SecurityFactory.GetUser().IsAdministrator(
                CmCallContext.Current.GetUser()))
            {
                throw new CmSecurityException(
                    "SECURITY_CANT_ACTIVATE_USER",
                    GetNameFromSEIDForExceptions(seid));
            }

            SeidActivatorFactory.Get().ActivateUser(seid);

            mLog.InfoFormat("Activate user {0}", seid.Data);
        }

        void ISecurityHandler.DeactivateUser(
            SEID seid)
        {
            // Same administrator-only rule as ActivateUser, with its own message key.
            if (!SecurityFactory.GetUser().IsAdministrator(
                CmCallContext.Current.GetUser()))
            {
                throw new CmSecurityException(
                    "SECURITY_CANT_DEACTIVATE_USER",
                    GetNameFromSEIDForExceptions(seid));
            }

            SeidActivatorFactory.Get().DeactivateUser(seid);

            mLog.InfoFormat("Deactivate user {0}", seid.Data);
        }

        void ISecurityHandler.ChangeUserPassword(string oldPassword, string newPassword)
        {
            // Password changes exist only in the user/password working mode, where credentials
            // live in the provider's users file.
            if (ServerConf.Get().GetSEIDWorkingMode() != SEIDWorkingMode.UPWorkingMode)
            {
                throw new CmException("CHANGEPASSWORD_COMMAND_NOT_AVAILABLE_ON_SERVER");
            }

            // The user whose password changes is always the caller from CmCallContext; no other
            // account can be targeted through this method.
            string user = CmCallContext.Current.GetUser().Data;

            string usersFile = Codice.CM.Server.UpProvider.ProviderConfiguration.GetUsersFile();

            UserGroupManagement.ChangeUserPassword(user, oldPassword, newPassword, usersFile);

            // After the users file is rewritten, the caller is reloaded from the provider so the
            // user component's cached entry matches the new password.
            SecurityFactory.GetUser().ReloadUserFromProvider(CmCallContext.Current.GetUser());

            mLog.Info("Change user password");
        }

        SEID ISecurityHandler.GetSEID(string user, string password)
        {
            // When the password is a token that yields a version-3 renew token, the incoming user
            // string is wrapped as a SEID and resolved to a name. The renew token then stands in
            // as the password for the lookup below.
            if (mLdapAuthPerCall.IsTokenPassword(password) &&
                mLdapAuthPerCall.TryGetVersion3RenewToken(password, out string vers3token))
            {
                user = SecurityFactory.GetUser().GetNameFromSeid(new SEID(user, false));
                password = vers3token;
            }

            SEID userSeid = SecurityFactory.GetUser().GetSeid(user, password);

            // When the LDAP per-call helper is not initialized, the plain SEID is returned.
            // Otherwise the caller receives a token built from the SEID data and the password
            // actually used, which may be the renew token.
            if (!mLdapAuthPerCall.Initialized())
                return userSeid;

            return mLdapAuthPerCall.CreateToken(userSeid.Data, password);
        }

        string ISecurityHandler.GetNameFromSEID(SEID seid)
        {
            return SecurityFactory.GetUser().GetNameFromSeid(seid);
        }

        SEID ISecurityHandler.GetSEIDFromName(string name, bool bIsGroup)
        {
            return SecurityFactory.GetUser().GetSEIDFromName(name, bIsGroup);
        }

        bool ISecurityHandler.IsAdministrator(SEID seid)
        {
            return SecurityFactory.IsAdministrator(seid);
        }

        SecuredPathInfo ISecurityHandler.CreateSecuredPath(RepId repId, string path, string tag, LongArray brIds)
        {
            // Creation needs chgperm on every listed branch, or on the repository when the list is
            // empty.
            if (!CheckSecuredPathEditionPermissions(repId, brIds.Data))
                throw new CmSecurityException("SECURITY_NO_PERM_TO_CREATE_SUCH_SECURED_PATH", path);

            // Candidates are existing secured paths with the same repository, path and tag.
            // CheckEquivalentPathDoesntExist decides which of them count as conflicts.
            IList<SecuredPathInfo> matchedPaths = DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(repId, path, tag);

            CheckEquivalentPathDoesntExist(repId, path, tag, brIds.Data, matchedPaths, true);

            long createdPathId = SecurityFactory.GetObjectCreator().CreateSecuredPath(repId, path, tag, CmCallContext.Current.GetUser());

            // The new row is reloaded by its id so that the returned object carries the stored
            // fields; its branch list is then written through DoUpdateSecuredPath.
            SecuredPathInfo fromDb = DataQueryFactory.GetSecuredPathQuery().LoadSecuredPath(repId, createdPathId);

            DoUpdateSecuredPath(repId, fromDb, brIds.Data);

            return fromDb;
        }

        SecuredPathInfo ISecurityHandler.UpdateSecuredPath(RepId repId, long secPathId, LongArray brIds)
        {
            SecuredPathInfo securedPathInfo = DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(repId, secPathId);

            // An unknown id returns null instead of throwing.
            if (securedPathInfo == null)
                return null;

            SOT sot = SotFromObjInfo.Get(securedPathInfo);

            // Both rights are needed: editing rights for the new branch list and chgperm on the
            // secured path itself. A failure of either is reported as a chgperm denial on the
            // path.
            if (!CheckSecuredPathEditionPermissions(repId, brIds.Data) 
                || !CheckChgPermPermission(sot))
            {
                throw NewSecurityAclException(sot, "chgperm");
            }

            IList<SecuredPathInfo> matchedPaths =
                DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(repId, securedPathInfo.Path, securedPathInfo.Tag);

            // The path being edited always matches its own path and tag. It is removed from the
            // candidates so that an unchanged branch list is not reported as a duplicate of
            // itself.
            SecuredPathInfo repeatedObjectIfInResult = GetSecuredPathById(securedPathInfo.Id, matchedPaths);
            if (repeatedObjectIfInResult != null)
                matchedPaths.Remove(repeatedObjectIfInResult);

            CheckEquivalentPathDoesntExist(repId, securedPathInfo.Path, securedPathInfo.Tag, brIds.Data, matchedPaths, false);

            DoUpdateSecuredPath(repId, securedPathInfo, brIds.Data);

            return securedPathInfo;
        }

        IList<SecuredPathInfo> ISecurityHandler.GetSecuredPaths(RepId repId, string path, string tag, LongArray brIds)
        {
            IList<SecuredPathInfo> result = DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(repId, path, tag);

            // A tagged query, or one without a branch filter, returns the query result as it is.
            // Otherwise only untagged entries with exactly the same branch set, in any order, are
            // kept. For example, brIds {3,7} matches a stored {7,3} but not {3} or {3,7,9}.
            if (!string.IsNullOrEmpty(tag) || brIds == null)
                return result;

            return FilterResultByBranchIds(result, brIds.Data);
        }

        SecuredPathInfo ISecurityHandler.GetSecuredPath(RepId repId, long secPathId)
        {
            return DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(repId, secPathId);
        }

        IList<SecuredPathInfo> ISecurityHandler.GetAllSecuredPaths(RepId repId)
        {
            return DataQueryFactory.GetSecuredPathQuery().GetAllSecuredPaths(repId);
        }

        void ISecurityHandler.DeleteSecuredPath(RepId repId, long secPathId)
        {
            SecuredPathInfo securedPathInfo = DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(repId, secPathId);

            // Deleting an id that is not found does nothing.
            if (securedPathInfo == null)
                return;

            // Deletion needs the same rights as editing: chgperm on the secured path itself and on
            // every listed branch, or on the repository when none are listed.
            SOT sot = SotFromObjInfo.Get(securedPathInfo);

            if (!CheckSecuredPathEditionPermissions(repId, securedPathInfo.BrIds)
                || !CheckChgPermPermission(sot))
                throw NewSecurityAclException(sot, "chgperm");

            DataStoreFactory.GetSecuredPathStore().DeleteSecuredPath(securedPathInfo);
        }

        public static void ThrowSecurityAclException(RepId repId, long objId, string permission)
        {
            throw new CmSecurityAclException(
                "SECURITY_NO_PERM_FOR_OPERATION",
                permission,
                string.Format("id:{0}@rep:{1}", objId, repId),
                repId);
        }

        public static void ThrowRepoSecurityAclException(RepId repId, string permission)
        {
            Codice.CM.Common.RepositoryInfo repInfo = Codice.CM.Data.RepositoryQueryFactory.Get().GetRepositoryInfo(repId);
            // A missing repository is only logged; the exception is still thrown, with the
            // repository id's string form standing in for the name.
            if (repInfo == null)
                mLog.ErrorFormat("Unable to find repository info for ID '{0}'", repId);

            // The repository name is added to the exception so the user can identify
            // which repository failed without further queries.
            throw new CmRepoSecurityException(permission, 
                (repInfo != null ? repInfo.Name : repId.ToString()),
                repId);
        }

        /// <summary>
        /// Builds the exception but does not throw it; callers throw what is returned.
        /// </summary>
        public static CmSecurityAclException NewSecurityAclException(
            SOT obj, string permission)
        {
            RepId repId = RepId.Invalid;

            string desc = string.Empty;

            // Any failure in building the description is logged and swallowed, so the caller still
            // gets a permission exception. In that case the description stays empty and the
            // repository id stays RepId.Invalid.
            try
            {
                desc = DescFromSOT.GetDesc(obj, out repId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to get a description for an object. {0} {1}", obj.GetType(), obj.ToString());
                mLog.DebugFormat(ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return new CmSecurityAclException(
                "SECURITY_NO_PERM_FOR_OPERATION", permission, desc, repId);
        }

        ICheckSOTPermission GetCheckPerm()
        {
            // The checker is requested from SecurityFactory on every call rather than stored in a
            // field.
            return SecurityFactory.GetICheckSOTPermission();
        }

        bool CheckChgPermPermission(SOT sot)
        {
            return GetCheckPerm().CheckSOTPermission(
                sot, Permissions.chgperm);
        }

        string GetNameFromSEIDForExceptions(SEID seid)
        {
            // Used only to build exception messages. A lookup error is logged as a warning and the
            // raw SEID data is returned, so the intended security exception is still raised.
            try
            {
                return ((ISecurityHandler)this).GetNameFromSEID(seid);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("GetNameFromSEIDForExceptions: {0}", e.Message);
                return seid.Data;
            }
        }

        void CalculateAcl(
            SOT sot,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            Acl acl = AclStore.Get().GetAcl(sot);

            AclCalculator calculator = new AclCalculator();

            aclInfo = calculator.GetAclInfo(acl);

            // bIsOwner is true when the ACL's CreatorObject equals the queried SOT. Only in that
            // case are the override bits returned; otherwise every calculated entry has them
            // stripped.
            bIsOwner = acl.CreatorObject.Equals(sot);

            calculatedPermissions = calculator.GetCalculatedPermissions(acl);

            if (bIsOwner)
                return;

            CleanOverridenPermissions(calculatedPermissions);
        }

        bool CheckSecuredPathEditionPermissions(RepId repId, long[] brIds)
        {
            // A null or empty branch list falls back to chgperm on the whole repository.
            if (brIds == null || brIds.Length == 0)
                return CheckRepositoryChgPermPermission(repId);

            return CheckBranchesChgPermPermission(repId, brIds);
        }

        SecuredPathInfo GetSecuredPathById(long secPathId, IList<SecuredPathInfo> matchedPaths)
        {
            foreach (SecuredPathInfo path in matchedPaths)
            {
                if (path.Id == secPathId)
                    return path;
            }
            return null;
        }

        void DoUpdateSecuredPath(RepId repId, SecuredPathInfo securedPathInfo, long[] brIds)
        {
            if (securedPathInfo == null)
                return;

            // The branch list is written onto the info object itself, so the object returned by
            // create or update reflects it. The entries built from it are stored together with the
            // path.
            securedPathInfo.BrIds = brIds;

            SecuredPathBranchEntry[] brEntries = FillBranchEntriesFromInfo(securedPathInfo);

            DataStoreFactory.GetSecuredPathStore().UpdateSecuredPath(securedPathInfo, brEntries);
        }

        void CheckEquivalentPathDoesntExist(RepId repId, string path, string tag, long[] brIds, IList<SecuredPathInfo> candidates, bool bIsCreation)
        {
            // A tagged path conflicts with any candidate of the same path and tag, whatever their
            // branches. An untagged path conflicts only with an untagged candidate that has an
            // equivalent branch set.
            if (!string.IsNullOrEmpty(tag) && candidates.Count > 0)
            {
                throw new CmException(GetLocalizationKey("PATH_ALREADY_EXISTS_TAG", bIsCreation));
            }

            if (FilterResultByBranchIds(candidates, brIds).Count > 0)
            {
                throw new CmException(GetLocalizationKey("PATH_ALREADY_EXISTS_BRANCHES", bIsCreation));
            }
        }

        string GetLocalizationKey(string key, bool bIsCreation)
        {
            // Builds the message key for create or update, for example
            // "PATH_ALREADY_EXISTS_TAG_CREATE" or "PATH_ALREADY_EXISTS_BRANCHES_UPDATE".
            if (bIsCreation)
                return string.Format("{0}_{1}", key, TXT_CREATE);

            return string.Format("{0}_{1}", key, TXT_UPDATE);
        }

        bool CheckRepositoryChgPermPermission(RepId repId)
        {
            return GetCheckPerm().CheckSOTPermission(new SOTRepository(repId), Permissions.chgperm);
        }

        bool CheckBranchesChgPermPermission(RepId repId, long[] brIds)
        {
            // Stops at the first branch lacking chgperm. An empty array returns true, but
            // CheckSecuredPathEditionPermissions sends empty lists to the repository check
            // instead.
            foreach (long brId in brIds)
            {
                if (!GetCheckPerm().CheckRepObjectPermission(repId, brId, Permissions.chgperm))
                    return false;
            }

            return true;
        }

        SecuredPathBranchEntry[] FillBranchEntriesFromInfo(SecuredPathInfo securedPathInfo)
        {
            SecuredPathBranchEntry[] result = null;
            // With no branch list, an empty array is returned, so the store receives no branch
            // entries.
            if (securedPathInfo.BrIds == null)
            {
                return new SecuredPathBranchEntry[0];
            }

            result = new SecuredPathBranchEntry[securedPathInfo.BrIds.Length];
            long nextId = -1;
            for (int idx = 0; idx < result.Length; idx++)
            {
                // Each entry takes its own id from the repository's sequence, so there is one
                // query per listed branch.
                nextId = DataQueryFactory.Get().GetNextSecurityPathBranchEntryId(securedPathInfo.RepId);
                result[idx] = new SecuredPathBranchEntry(nextId, securedPathInfo.Id, securedPathInfo.BrIds[idx]);
            }

            return result;
        }

        IList<SecuredPathInfo> FilterResultByBranchIds(IList<SecuredPathInfo> allPathsMathed, long[] brIds)
        {
            IList<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (SecuredPathInfo info in allPathsMathed)
            {
                if (IsEquivalentListOfBranches(info.BrIds, brIds) && string.IsNullOrEmpty(info.Tag))
                    result.Add(info);
            }
            return result;
        }

        bool IsEquivalentListOfBranches(long[] storedBranchesArray, long[] brIds)
        {
            // Null matches only null.
            if (storedBranchesArray == null && brIds == null)
                return true;

            if (storedBranchesArray == null || brIds == null)
                return false;

            // The comparison ignores order: equal lengths, and every requested id found among the
            // stored ones. For example, {5,9} against {9,5} is equivalent, while {5,9} against {5}
            // fails on length.
            if (storedBranchesArray.Length != brIds.Length)
                return false;

            IList<long> storedBranches = new List<long>(storedBranchesArray);
            foreach (long branchId in brIds)
            {
                if (!storedBranches.Contains(branchId))
                    return false;
            }
            return true;
        }

        void CleanOverridenPermissions(AclEntry[] calculatedPermissions)
        {
            // The entries are changed in place, and every override bit is removed from both the
            // granted and the denied override sets.
            foreach (AclEntry entry in calculatedPermissions)
            {
                entry.Perm.RemoveOverrideGranted(Permissions.ALL_PERMISSIONS);
                entry.Perm.RemoveOverrideDenied(Permissions.ALL_PERMISSIONS);
            }
        }

        ISecurityHandler mChained;
        /// <summary>
        /// Non-null only when InitService found a floating license.
        /// </summary>
        FloatingLicenseControl mFloatingLicenseControl;
        LdapAuthPerCall mLdapAuthPerCall;
        /// <summary>
        /// Set by the first InitService call and never cleared.
        /// </summary>
        bool mbIsInitialized;

        /// <summary>
        /// Suffixes that GetLocalizationKey appends to duplicate-path message keys.
        /// </summary>
        const string TXT_CREATE = "CREATE";
        const string TXT_UPDATE = "UPDATE";

        /// <summary>
        /// The logger is static so that the static exception helpers can log too.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}

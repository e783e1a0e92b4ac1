/*
 * Answers permission questions for the paths of one branch by combining the repository ACL, the
 * branch ACL and the ACLs of secured paths found by a RelatedSecuredPathsFinder. Build fetches the
 * ACLs and the SEID list once. Each path's permission is then computed from the ACLs of its
 * related secured paths, or from the repository ACL when there are none, merged with the branch
 * ACL. Secured-path ACLs are memoized per SecuredPathInfo, and computed permissions per list of
 * related secured paths, both for the lifetime of one provider.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

using SecurityManager.CheckPerm;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    class BranchSecuredPathsPermissionsProvider
    {
        readonly Acl mRepAcl;
        /// <summary>
        /// Null when Build was given branch id -1; every calculation then leaves the branch ACL
        /// out.
        /// </summary>
        readonly Acl mBrAcl;
        readonly RelatedSecuredPathsFinder mSecuredPathFinder;
        readonly List<SEID> mSeidsToCheck;
        readonly CheckPermission.IAclRetriever mAclRetriever;
        readonly PermissionCalculator mPermissionCalculator;

        /// <summary>
        /// Avoids refetching the same secured-path ACL when many paths share it.
        /// </summary>
        readonly Dictionary<SecuredPathInfo, Acl> mAclBySecuredPathInfo =
            new Dictionary<SecuredPathInfo, Acl>();

        readonly SecuredPathListPermissionCache mPermissionCache =
            new SecuredPathListPermissionCache();

        BranchSecuredPathsPermissionsProvider(
            Acl repAcl,
            Acl brAcl,
            List<SEID> seidsToCheck,
            RelatedSecuredPathsFinder finder,
            CheckPermission.IAclRetriever aclRetriever,
            PermissionCalculator permissionCalculator)
        {
            mRepAcl = repAcl;
            mBrAcl = brAcl;
            mSeidsToCheck = seidsToCheck;
            mSecuredPathFinder = finder;
            mAclRetriever = aclRetriever;
            mPermissionCalculator = permissionCalculator;
        }

        internal static BranchSecuredPathsPermissionsProvider Build(
            RepId repId,
            long brId,
            SEID currentUser,
            SEID owner,
            CheckPermission.IPermissionSeidRetriever seidRetriever,
            CheckPermission.IAclRetriever aclRetriever,
            CheckPermission.ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator,
            RelatedSecuredPathsFinder finder)
        {
            Acl repAcl = aclRetriever.GetAcl(new SOTRepository(repId));
            Acl brAcl = brId == -1 ? null : aclRetriever.GetAcl(new SOTRepObject(repId, brId));
            List<SEID> seidsToCheck = SeidsToCheckPermissions.Get(currentUser, owner, seidRetriever);

            return new BranchSecuredPathsPermissionsProvider(
                repAcl,
                brAcl,
                seidsToCheck,
                finder,
                aclRetriever,
                permissionCalculator);
        }

        /// <summary>
        /// Checks "/" first, then each secured path against its own rule ACL. Returns false on the
        /// first failure, and true when the root passes and no secured paths exist.
        /// </summary>
        internal bool ArePermissionsAllowedOnAllPaths(Permissions permToCheck)
        {
            Permission rootPermissions = GetPathPermissions("/");
            if (!rootPermissions.Check(permToCheck))
                return false;

            IList<SecuredPathInfo> securedPaths = mSecuredPathFinder.GetSecuredPaths();
            foreach (SecuredPathInfo securedPath in securedPaths)
            {
                Permission rulePermissions = GetRulePermissions(securedPath);

                if (!rulePermissions.Check(permToCheck))
                    return false;
            }

            return true;
        }

        internal bool AllPathsHaveTheSamePermissions()
        {
            // Compares raw permission values with Get(); with no secured paths the answer is
            // always true.
            Permission rootPermissions = GetPathPermissions("/");
            IList<SecuredPathInfo> securedPaths = mSecuredPathFinder.GetSecuredPaths();
            foreach (SecuredPathInfo securedPath in securedPaths)
            {
                Permission rulePermissions = GetRulePermissions(securedPath);

                if (rulePermissions.Get() != rootPermissions.Get())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike GetPathPermissions, this uses only this secured path's ACL, not all related ones,
        /// plus the branch ACL when present. The secured-path ACL goes first so its clone is the
        /// merge base.
        /// </summary>
        Permission GetRulePermissions(SecuredPathInfo securedPath)
        {
            Acl securedPathAcl = GetSecuredPathAcl(securedPath);

            if (mBrAcl == null)
                return mPermissionCalculator.GetPermission(securedPathAcl, mSeidsToCheck);

            IList<Acl> aclGroup = new List<Acl>(2);
            aclGroup.Add(securedPathAcl);
            aclGroup.Add(mBrAcl);

            Acl mergedAcl = SecuredPathAclCalculator.CombineSecuredPathAcls(aclGroup);
            return mPermissionCalculator.GetPermission(mergedAcl, mSeidsToCheck);
        }

        internal Permission GetPathPermissions(string path)
        {
            List<SecuredPathInfo> pathSecuredPaths =
                mSecuredPathFinder.GetRelatedSecuredPaths(path);

            // Looked up by the list of related secured paths, not by the path string itself.
            Permission cachedResult = mPermissionCache.Get(pathSecuredPaths);

            if (cachedResult != null)
                return cachedResult;

            Acl pathAcl = CalculatePathAcl(pathSecuredPaths);

            if (pathAcl == null)
            {
                mPermissionCache.Set(pathSecuredPaths, null);
                return null;
            }

            Permission permissions = mPermissionCalculator.GetPermission(pathAcl, mSeidsToCheck);
            mPermissionCache.Set(pathSecuredPaths, permissions);

            return permissions;
        }

        Acl CalculatePathAcl(IList<SecuredPathInfo> relatedSecuredPaths)
        {
            IList<Acl> securedPathsAcls = GetSecuredPathsAcls(relatedSecuredPaths);
            // Without related secured paths the repository ACL stands in for them; with any, the
            // repository ACL is left out. The branch ACL is appended last, so secured paths P1 and
            // P2 give a clone of P1 merged with P2 and then with the branch ACL.
            if (securedPathsAcls.Count == 0)
                securedPathsAcls.Add(mRepAcl);

            if (mBrAcl == null)
                return SecuredPathAclCalculator.CombineSecuredPathAcls(securedPathsAcls);

            securedPathsAcls.Add(mBrAcl);

            return SecuredPathAclCalculator.CombineSecuredPathAcls(securedPathsAcls);
        }

        IList<Acl> GetSecuredPathsAcls(IList<SecuredPathInfo> relatedSecuredPaths)
        {
            List<Acl> securedPathsAcls = new List<Acl>();
            // A null list gives no ACLs, which CalculatePathAcl then replaces with the repository
            // ACL.
            if (relatedSecuredPaths == null)
                return securedPathsAcls;

            foreach (SecuredPathInfo securedPath in relatedSecuredPaths)
                securedPathsAcls.Add(GetSecuredPathAcl(securedPath));

            return securedPathsAcls;
        }

        Acl GetSecuredPathAcl(SecuredPathInfo info)
        {
            Acl acl;
            if (!mAclBySecuredPathInfo.TryGetValue(info, out acl))
            {
                acl = SecuredPathAclCalculator.GetSecuredPathAcl(info, mAclRetriever);
                mAclBySecuredPathInfo[info] = acl;
            }

            return acl;
        }
    }
}

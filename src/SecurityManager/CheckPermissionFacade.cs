/*
 * Maps the server's permission interfaces onto one CheckPermission engine and a set of static
 * checkers and pruners. The constructor builds one ACL retriever, one SEID retriever wrapping the
 * given User and Owner, one secured-path retriever and one PermissionCalculator. The methods reach
 * these same instances either through CheckPermission or by passing them to a helper, so they are
 * shared by every call made through this object. Each method reads the caller's SEID from
 * CmCallContext.Current at call time instead of storing it, so one facade can serve any user. The
 * tree, change, difference and merge checks time themselves with Environment.TickCount and log the
 * elapsed milliseconds even when the check throws.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using PlasticPipe.Server;
using SecurityManager.CheckPerm;
using SecurityManager.CheckPerm.SecuredPathPrunedTrees;

namespace SecurityManager
{
    internal class CheckPermissionFacade : ICheckSOTPermission, ICheckPermission
    {
        /// <summary>
        /// Fetches the secured paths for a repository and branch from the data layer's secured-path
        /// query; both overloads forward their arguments unchanged.
        /// </summary>
        internal class SecuredPathRetriever : CheckPermission.ISecuredPathRetriever
        {
            /// <summary>
            /// Path-specific overload: the path and bIgnoreCase are forwarded as given, and the
            /// query decides which secured paths count as related to that path.
            /// </summary>
            public IList<SecuredPathInfo> GetRelatedSecuredPaths(
                RepId repId,
                long brId,
                bool bIgnoreCase,
                string path)
            {
                return Codice.CM.Data.DataQueryFactory.GetSecuredPathQuery().
                    GetRelatedSecuredPaths(repId, brId, bIgnoreCase, path);
            }

            public IList<SecuredPathInfo> GetRelatedSecuredPaths(
                RepId repId,
                long brId)
            {
                return Codice.CM.Data.DataQueryFactory.GetSecuredPathQuery().
                    GetRelatedSecuredPaths(repId, brId);
            }
        }

        /// <summary>
        /// Answers identity questions for the checker: the owner of an object is resolved through
        /// Owner, while login checks, administrator checks, owner comparison and group membership
        /// go through User.
        /// </summary>
        internal class SeidRetriever : CheckPermission.IPermissionSeidRetriever
        {
            internal SeidRetriever(User user, Owner owner)
            {
                mUser = user;
                mOwner = owner;
            }

            public SEID GetOwner(SOT obj)
            {
                return mOwner.GetOwner(obj);
            }

            public void CheckUserCanLogin(SEID seid)
            {
                mUser.CheckUserCanLogin(seid);
            }

            public bool IsAdministrator(SEID seid)
            {
                return mUser.IsAdministrator(seid);
            }

            public bool IsOwner(SEID objectOwner, SEID ownerToCheck)
            {
                return mUser.IsOwner(objectOwner, ownerToCheck);
            }

            public IList<SEID> GetSEIDGroups(SEID seid)
            {
                return mUser.GetSeidGroups(seid);
            }

            readonly User mUser;
            readonly Owner mOwner;
        }

        /// <summary>
        /// CheckPermission is built last because it receives the three retrievers and the
        /// calculator created just above; the fields keep the same references for the methods that
        /// call helpers directly.
        /// </summary>
        internal CheckPermissionFacade(User user, Owner owner)
        {
            mAclRetriever = new AclRetriever();
            mSeidRetriever = new SeidRetriever(user, owner);
            mSecuredPathRetriever = new SecuredPathRetriever();

            // The calculator is created with a null argument, and this single instance is shared
            // by CheckPermission and by every direct helper call below.
            mPermissionCalculator = new CheckPerm.PermissionCalculator(null);

            mCheckPermission = new CheckPerm.CheckPermission(
                mAclRetriever,
                mSeidRetriever,
                mSecuredPathRetriever,
                mPermissionCalculator);
        }

        /// <summary>
        /// Checks any secured object for the caller, returning CheckSOT's result with no extra step
        /// in this method.
        /// </summary>
        bool ICheckSOTPermission.CheckSOTPermission(SOT obj, Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();

            return mCheckPermission.CheckSOT(obj, userId, permissions);
        }

        /// <summary>
        /// Repository-server permissions are checked by wrapping the request in a new
        /// SOTRepositoryServer, so no identifier is needed.
        /// </summary>
        bool ICheckPermission.CheckRepServerPermission(Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();

            return mCheckPermission.CheckSOT(
                new SOTRepositoryServer(),
                userId,
                permissions);
        }

        /// <summary>
        /// The trigger id selects which SOTRepositoriesTrigger is checked.
        /// </summary>
        bool ICheckPermission.CheckTriggerPermission(long triggerId, Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();

            return mCheckPermission.CheckSOT(
                new SOTRepositoriesTrigger(triggerId),
                userId,
                permissions);
        }

        bool ICheckPermission.CheckRepositoryPermission(
            RepId repId,
            Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();

            return mCheckPermission.CheckSOT(new SOTRepository(repId), userId, permissions);
        }

        /// <summary>
        /// Overload for callers that already know the repository owner; repOwner is passed ahead of
        /// the user to the four-argument CheckSOT.
        /// </summary>
        bool ICheckPermission.CheckRepositoryPermission(
            RepId repId,
            SEID repOwner,
            Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();

            return mCheckPermission.CheckSOT(
                new SOTRepository(repId),
                repOwner,
                userId,
                permissions);
        }

        /// <summary>
        /// Returns the array as filtered by PruneRepositoryList.Prune for the caller, which also
        /// receives the shared PermissionCache.
        /// </summary>
        RepositoryInfo[] ICheckPermission.PruneRepositoryList(
            RepositoryInfo[] reps)
        {
            // Calls identified as Git server calls get the array back unfiltered, skipping the
            // user lookup entirely.
            if (CallLog.IsGitServerCall())
                return reps;

            var userId = CmCallContext.Current.GetUser();
            return PruneRepositoryList.Prune(
                reps,
                userId,
                mSeidRetriever,
                mAclRetriever,
                mPermissionCalculator,
                CheckPerm.PermissionCache.Get());
        }

        /// <summary>
        /// Checks a single repository object by its id alone, leaving any owner or ACL lookup to
        /// CheckRepObject.
        /// </summary>
        bool ICheckPermission.CheckRepObjectPermission(
            RepId repId,
            long objId,
            Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();
            return mCheckPermission.CheckRepObject(repId, objId, userId, permissions);
        }

        /// <summary>
        /// Used when the object's owner and ACL id are already known; both are passed straight to
        /// CheckRepObject.
        /// </summary>
        bool ICheckPermission.CheckRepObjectPermission(
            RepId repId,
            long objId,
            SEID objOwner,
            long aclId,
            Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();
            return mCheckPermission.CheckRepObject(repId, objId, objOwner,
                aclId, userId, permissions);
        }

        /// <summary>
        /// Batch form: the three lists are forwarded together with the single caller SEID, and the
        /// returned list comes straight from CheckRepObjects.
        /// </summary>
        List<bool> ICheckPermission.CheckRepObjectsPermission(
            RepId repId,
            List<long> objIds,
            List<SEID> objOwners,
            List<long> aclIds,
            Permissions permissions)
        {
            var userId = CmCallContext.Current.GetUser();
            return mCheckPermission.CheckRepObjects(
                repId, objIds, objOwners, aclIds, userId, permissions);
        }

        /// <summary>
        /// Checks a changed tree for the caller on the given branch; nothing is returned, so any
        /// outcome other than a normal return can only come through an exception.
        /// </summary>
        void ICheckPermission.CheckPermission(RepId repId, long brId, Codice.CM.Common.Tree.ChangedNode chgTree)
        {
            // TickCount is taken before the try so the finally block can log the elapsed time even
            // when the check throws; a start of 1000 and an end of 1250 logs 250 ms.
            var chekTimer = System.Environment.TickCount;
            try
            {
                var userId = CmCallContext.Current.GetUser();
                ChangesPermissionsChecker.CheckChanges(repId, brId, userId, chgTree,
                    mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("ChangedTree CheckPermission {0} ms", System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Returns the CheckinException list built by ChangesPermissionsChecker instead of
        /// signalling through an exception as CheckPermission does.
        /// </summary>
        List<Codice.CM.Common.Tree.CheckinException> ICheckPermission.GetCheckinSecurityExceptions(
            RepId repId, long brId, Codice.CM.Common.Tree.ChangedNode tree)
        {
            var chekTimer = System.Environment.TickCount;
            try
            {
                var userId = CmCallContext.Current.GetUser();
                return ChangesPermissionsChecker.GetCheckinSecurityExceptions(repId, brId, userId,
                    tree, mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("ChangedTree GetCheckinSecurityExceptions {0} ms",
                    System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Returns the tree as pruned by SecuredPathTreePruner for the caller; note that the helper
        /// takes brId after the tree, unlike this method's parameter order.
        /// </summary>
        Codice.CM.Common.Tree.TreeNode ICheckPermission.PruneTree(
            RepId repId, long brId, string rootPath, Codice.CM.Common.Tree.TreeNode tree, SEID treeOwner)
        {
            var chekTimer = System.Environment.TickCount;
            try
            {
                var userId = CmCallContext.Current.GetUser();
                return SecuredPathTreePruner.PruneTree(
                    repId, rootPath, tree, brId, userId, treeOwner,
                    mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("PruneTree {0} ms", System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Takes the same inputs as PruneTree, but only returns the pruner's answer on whether
        /// pruning is needed.
        /// </summary>
        bool ICheckPermission.CheckNeedsTreePruning(
            RepId repId, long brId, string rootPath, Codice.CM.Common.Tree.TreeNode tree, SEID treeOwner)
        {
            var chekTimer = System.Environment.TickCount;
            try
            {
                var userId = CmCallContext.Current.GetUser();
                return SecuredPathTreePruner.CheckNeedsTreePruning(
                    repId, rootPath, tree, brId, userId, treeOwner,
                    mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("CheckNeedsTreePruning {0} ms", System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Filters a difference array through SecuredPathDifferencesPruner, with dstOwner forwarded
        /// as the owner argument.
        /// </summary>
        Codice.CM.Common.Serialization.DifferenceArray ICheckPermission.PruneDifferences(
            RepId repId, long brId, string rootPath,
            Codice.CM.Common.Serialization.DifferenceArray diffs, SEID dstOwner)
        {
            var chekTimer = System.Environment.TickCount;
            try
            {
                var userId = CmCallContext.Current.GetUser();
                return SecuredPathDifferencesPruner.PruneDifferences(
                    repId, rootPath, diffs, brId, userId, dstOwner,
                    mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("PruneDifferences {0} ms",
                    System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Forwards both branch ids, both owners, the merge result and the destination tree;
        /// nothing is returned, so a failure can only show up as an exception.
        /// </summary>
        void ICheckPermission.CheckMergeResultPermissions(
            RepId repId, long srcBrId, long dstBrId,
            SEID srcOwner, SEID dstOwner, Codice.CM.Common.Merge.MergeTreeResult merges,
            Codice.CM.Common.Tree.TreeNode dstTree)
        {
            var chekTimer = System.Environment.TickCount;
            try
            {
                var userId = CmCallContext.Current.GetUser();
                SecuredPathMergeResultPermissionsChecker.CheckMergeResultPermissions(
                    repId, srcBrId, dstBrId, srcOwner, dstOwner,
                    merges, dstTree,
                    userId,
                    mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("CheckMergeResultPermissions {0} ms",
                    System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Public rather than an explicit interface member, so it can be called on the facade
        /// itself; it checks the moved item ids against secured paths using both the changed tree
        /// and the server tree.
        /// </summary>
        public void CheckMovedSecuredPathsCollisions(
            RepId repId, long brId, IList<long> movedItemsIds, Codice.CM.Common.Tree.ChangedNode chgTree,
            Codice.CM.Common.Tree.TreeNode serverTree, SEID treeOwner)
        {
            var chekTimer = System.Environment.TickCount;
            try
            {
                SEID userId = Codice.CM.Common.CmCallContext.Current.GetUser();
                SecuredPathMovedCollissionsChecker.CheckMovedCollissions(
                    repId, brId, movedItemsIds, chgTree, serverTree, treeOwner,
                    userId, mSeidRetriever,
                    mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);
            }
            finally
            {
                mLog.DebugFormat("CheckMovedSecuredPathsCollisions {0} ms",
                    System.Environment.TickCount - chekTimer);
            }
        }

        /// <summary>
        /// Returns true when the caller cannot see every path on the branch, meaning path-level
        /// filtering is needed.
        /// </summary>
        public bool IsPathPermissionsCheckNeeded(RepId repId, long brId, SEID treeOwner)
        {
            int checkTimer = System.Environment.TickCount;
            try
            {
                SEID userId = CmCallContext.Current.GetUser();

                // Administrators get false before any checker is built; the finally block still
                // logs the time.
                if (mSeidRetriever.IsAdministrator(userId))
                    return false;

                // The visibility checker is built fresh on each call from the caller, the branch
                // and the tree owner.
                PathVisibilityChecker visibilityChecker =
                    PathVisibilityChecker.BuildVisibilityChecker(repId, brId, userId, treeOwner,
                        mSeidRetriever, mAclRetriever, mSecuredPathRetriever, mPermissionCalculator);

                bool bAllPathsVisibles = visibilityChecker.AreAllPathsVisible();

                // In an import context, partial visibility is fatal: a caller who cannot see every
                // path gets an exception instead of a true result.
                if (!bAllPathsVisibles && CmCallContext.Current.IsImportCtx())
                {
                    throw new Exception("You don't have permissions to view parts of the " +
                        "repository, so you can't perform an import operation");
                }

                return !bAllPathsVisibles;
            }
            finally
            {
                mLog.DebugFormat("IsPathPermissionsCheckNeeded {0} ms",
                    System.Environment.TickCount - checkTimer);
            }
        }

        /// <summary>
        /// Checks read permission on one path for the caller, with case handling and owner passed
        /// through to CheckPath.
        /// </summary>
        void ICheckPermission.CheckPathReadPermission(
            RepId repId, long brId, bool bIgnoreCase, string path, SEID owner)
        {

            SEID user = CmCallContext.Current.GetUser();
            SOTPath sotPath = new SOTPath(repId, path, brId);
            // A branch id of -1 fetches no branch ACL and passes null to CheckPath; for branch 5,
            // the ACL of branch 5 is looked up first.
            Acl aclToChecks = brId != -1 ? mCheckPermission.GetBranchAcl(repId, brId) : null;
            mCheckPermission.CheckPath(sotPath, user, Permissions.read, aclToChecks, owner, bIgnoreCase);
        }

        /// <summary>
        /// Static logger for the Security category, shared by all instances, which receives the
        /// timing messages.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Security");

        /// <summary>
        /// Assigned only in the constructor and then shared by every call.
        /// </summary>
        CheckPermission mCheckPermission;
        SeidRetriever mSeidRetriever;
        AclRetriever mAclRetriever;
        SecuredPathRetriever mSecuredPathRetriever;

        PermissionCalculator mPermissionCalculator;
    }
}

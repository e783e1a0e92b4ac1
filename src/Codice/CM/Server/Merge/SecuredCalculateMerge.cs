/*
 * Runs the merge calculation only after checking permissions and merge rules. Both entry points
 * load the source and destination changesets and throw CmException when either is missing. They
 * require read permission on both branches, and mergefrom on the source branch except on update
 * merges. They evaluate branch merge rules before calling MergeCalculator. Calculate also records
 * the first pass of a merge for usage tracking, and with UseSecuredTrees it may read trees through
 * a SecuredTreeProvider. When conflicts come back, the result is checked against merge-result
 * permissions, except in Calculate when UseSecuredTrees is set or the conflict set is empty.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.MergeRules;

namespace Codice.CM.Server.Merge
{
    internal static class SecuredCalculateMerge
    {
        /// <summary>
        /// Calculates a merge without tree providers and returns the destination branch id through
        /// dstBranchId, as resolved by GetSecuredDstBranchId. The source is always checked as a
        /// non-update merge, so mergefrom permission on its branch is required.
        /// </summary>
        internal static CalculateMergeResult CalculateForMergeTo(
            MergeSource source,
            IBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations,
            out long dstBranchId)
        {
            RepId repId = source.repInfo.Id;

            ChangesetInfo srcCsInfo =
                GetSecuredSourceChangeset(repId, source.srcCsetId, false);

            ChangesetInfo dstCsInfo = GetChangesetByNumber(
                repId, source.dstCsetId);

            // A missing destination changeset stops the merge before any permission or rule check
            // on the destination.
            if (dstCsInfo == null)
                throw new CmException("CANT_LOCATE_MERGE_DESTINATION_CHANGESET_IN_DATABASE",
                    source.dstCsetId);

            dstBranchId = GetSecuredDstBranchId(repId, source, dstCsInfo);

            // The merge direction is crucial for the correct application of the merge rules.
            // The original srcBranchId and dstBranchId need to be passed.
            if (IsMergeRulesCheckNeeded(source.mergeOptions))
                CheckMergeRules(source.repInfo, srcCsInfo, dstCsInfo,
                                branchHandler, storeMergeRules, mergeRuleOperations);

            CalculateMergeResult result = MergeCalculator.Calculate(source);

            // A null conflict set skips the merge-result permission check; unlike Calculate, an
            // empty but non-null set is still checked here.
            if (result.Result.ResultConflicts == null)
                return result;

            CheckMergeResultPermission(repId, dstBranchId,
                                       srcCsInfo, dstCsInfo, result);

            return result;
        }

        /// <summary>
        /// The order of steps matters: usage is recorded first, then changesets and branches are
        /// checked, then merge rules, and MergeCalculator runs last, so any failed check throws
        /// before calculation work starts.
        /// </summary>
        internal static CalculateMergeResult Calculate(
            MergeSource source,
            IItemHandler itemHandler,
            IBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations)
        {
            RepId repId = source.repInfo.Id;

            // Only the first pass of a merge is recorded; once conflicts were solved or the source
            // sits in a pending merge link, IsStartingMerge is false and the pass is not counted
            // again.
            if (IsStartingMerge(source))
                ServerPartialUsage.AddMergeOperation(repId);

            // For an update merge the source branch only needs read permission.
            ChangesetInfo srcCsInfo = GetSecuredSourceChangeset(
                repId, source.srcCsetId, IsUpdateMerge(source.mergeOptions));

            ChangesetInfo dstCsInfo = GetChangesetByNumber(
                repId, source.dstCsetId);

            if (dstCsInfo == null)
                throw new CmException(
                    "CANT_LOCATE_MERGE_DESTINATION_CHANGESET_IN_DATABASE_TRY_UPDATE_WK",
                    source.dstCsetId);

            long dstBranchId = GetSecuredDstBranchId(repId, source, dstCsInfo);

            // Merge rules are not evaluated for update merges.
            if (!IsUpdateMerge(source.mergeOptions))
                CheckMergeRules(source.repInfo, srcCsInfo, dstCsInfo,
                                branchHandler, storeMergeRules, mergeRuleOperations);

            bool bShouldUseSecuredTrees = MergeOptionsChecker.IsOptionSet(
                                              source.mergeOptions, MergeOptions.UseSecuredTrees);

            // A secured provider is built only when UseSecuredTrees is set and at least one of the
            // two changesets needs path-permission checks for its branch and owner; otherwise null
            // is passed for both providers.
            bool bNeedsSecuredCalculation = bShouldUseSecuredTrees &&
                                            (IsPathPermissionsCheckNeeded(repId, srcCsInfo) || IsPathPermissionsCheckNeeded(repId, dstCsInfo));

            SecuredTreeProvider securedTreeProvider = bNeedsSecuredCalculation ?
                                                      new SecuredTreeProvider(itemHandler) : null;

            // The same SecuredTreeProvider instance fills both provider parameters, since it
            // implements both interfaces.
            CalculateMergeResult result = MergeCalculator.Calculate(
                                              source, securedTreeProvider, securedTreeProvider);

            if (result.Result.ResultConflicts == null)
                return result;

            // The conflict set is prepared with InitializeForAgregation before its emptiness is
            // tested and before it is returned.
            result.Result.ResultConflicts.InitializeForAgregation();

            if (result.Result.ResultConflicts.IsEmpty())
                return result;

            // With UseSecuredTrees set, the merge-result permission check is not run, whether or
            // not a SecuredTreeProvider was built.
            if (bShouldUseSecuredTrees)
                return result;

            CheckMergeResultPermission(repId, dstBranchId,
                                       srcCsInfo, dstCsInfo, result);

            return result;
        }


        /// <summary>
        /// Tests the UseSecuredTrees option; callers treat a true result as an update merge.
        /// </summary>
        private static bool IsUpdateMerge(MergeOptions options)
        {
            return MergeOptionsChecker.IsOptionSet(options, MergeOptions.UseSecuredTrees);
        }

        private static bool IsMergeRulesCheckNeeded(MergeOptions options)
        {
            return !MergeOptionsChecker.IsOptionSet(
                       options, MergeOptions.SkipMergeRulesCheck);
        }

        /// <summary>
        /// Decides whether this is the first pass of a merge: false when the source carries
        /// previously solved conflicts or MergeCalculator finds it in a pending merge link, true
        /// otherwise, including when PreviousSolvedConflicts is null or empty.
        /// </summary>
        private static bool IsStartingMerge(MergeSource source)
        {
            /// if merge has conflicts previously solved it is a not starting one
            if (source.PreviousSolvedConflicts != null &&
                source.PreviousSolvedConflicts.Count > 0)
                return false;

            /// is source already in a pending (meta)merge link
            /// if source is in an pending metamerge link => is not a starting one

            return !MergeCalculator.IsMergeSourceInPendingMergeLinks(source);
        }

        /// <summary>
        /// Loads the source changeset and checks read permission on its branch, then mergefrom
        /// permission unless bIsUpdate is true; each check goes through CheckPermission.
        /// </summary>
        private static ChangesetInfo GetSecuredSourceChangeset(
            RepId repId,
            long srcCsetId,
            bool bIsUpdate)
        {
            ChangesetInfo srcCsInfo = GetChangesetByNumber(repId, srcCsetId);
            if (srcCsInfo == null)
                throw new CmException("CANT_LOCATE_MERGE_SOURCE_CHANGESET_IN_DATABASE",
                    srcCsetId);

            CheckPermission(repId, srcCsInfo.BranchId, Permissions.read);

            // Users can always update from anywhere
            if (bIsUpdate)
                return srcCsInfo;

            CheckPermission(repId, srcCsInfo.BranchId, Permissions.mergefrom);

            return srcCsInfo;
        }

        // This is used to ensure that users can merge to
        // a destination branch with less limited permissions
        private static long GetSecuredDstBranchId(
            RepId repId,
            MergeSource source,
            ChangesetInfo dstCsInfo)
        {
            // A dstBrId of zero means none was given, so the destination changeset's branch is
            // used: dstBrId 0 with a changeset on branch 57 gives 57, while dstBrId 12 gives 12
            // whatever the changeset's branch.
            long dstBranchId = source.dstBrId == 0 ?
                dstCsInfo.BranchId : source.dstBrId;

            // ...but not to a branch that the user can't read
            CheckPermission(repId, dstBranchId, Permissions.read);

            return dstBranchId;
        }

        /// <summary>
        /// Enforces the organization's merge rules between the two changesets' branches, throwing
        /// CmException with both branch names when CanTakePlace rejects the merge.
        /// </summary>
        private static void CheckMergeRules(
            RepositoryInfo repInfo,
            ChangesetInfo srcCsInfo,
            ChangesetInfo dstCsInfo,
            IBranchHandler branchHandler,
            IStoreMergeRules storeMergeRules,
            IMergeRuleOperations mergeRuleOperations)
        {
            // A merge within one branch is never subject to merge rules.
            if (srcCsInfo.BranchId == dstCsInfo.BranchId)
                return;

            // When create-branch from source, cherry-pick, etc, merging from an unsaved changeset => skip checks.
            if (srcCsInfo.ChangesetId < 0 && srcCsInfo.BranchId == -1)
                return;

            // Rules are read for the current organization; a null or empty rule set lets every
            // merge through.
            MergeRule[] mergeRules = storeMergeRules.Read(
                OrganizationContext.GetCurrentOrganization());

            if ((mergeRules == null) || (mergeRules.Length == 0))
                return;

            BranchInfo srcBranchInfo = branchHandler.GetBranchInfo(repInfo.Id, srcCsInfo.BranchId);
            BranchInfo dstBranchInfo = branchHandler.GetBranchInfo(repInfo.Id, dstCsInfo.BranchId);

            switch (CheckMerge.CanTakePlace(
                        repInfo, srcBranchInfo,
                        dstBranchInfo, mergeRules, mergeRuleOperations))
            {
                case CheckMerge.Result.NotInitializedCorrectly:
                    throw new CmException("MERGE_COULD_NOT_CHECK_RULES");

                case CheckMerge.Result.NotReviewed:
                    throw new CmException(
                        "MERGE_DID_NOT_SATISFY_RULES_SRC_BRANCH_WAS_NOT_REVIEWED",
                        srcBranchInfo.BranchName, dstBranchInfo.BranchName);

                case CheckMerge.Result.NoMatch:
                    throw new CmException(
                        "MERGE_DID_NOT_SATISFY_RULES_NO_MATCH",
                        srcBranchInfo.BranchName, dstBranchInfo.BranchName);

                // For the children and parent results the destination branch name is passed first,
                // the reverse of the other messages.
                case CheckMerge.Result.NotFromChildren:
                    throw new CmException(
                        "MERGE_DID_NOT_SATISFY_RULES_NOT_FROM_CHILDREN",
                        dstBranchInfo.BranchName, srcBranchInfo.BranchName);

                case CheckMerge.Result.NotFromParent:
                    throw new CmException(
                        "MERGE_DID_NOT_SATISFY_RULES_NOT_FROM_PARENT",
                        dstBranchInfo.BranchName, srcBranchInfo.BranchName);

                case CheckMerge.Result.OK:
                    break;
            }
        }

        /// <summary>
        /// Passes both branches, both changeset owners, the conflicts and the destination tree to
        /// the security checker; both entry points call this only when a conflict set exists.
        /// </summary>
        private static void CheckMergeResultPermission(
            RepId repId,
            long dstBranchId,
            ChangesetInfo srcCsInfo,
            ChangesetInfo dstCsInfo,
            CalculateMergeResult result)
        {
            SecurityManager.SecurityFactory.GetCheckPermission().CheckMergeResultPermissions(
                repId, srcCsInfo.BranchId,
                dstBranchId, srcCsInfo.Owner, dstCsInfo.Owner,
                result.Result.ResultConflicts, result.DstTree);
        }

        /// <summary>
        /// Returns when the permission on the repository object is granted; otherwise hands the
        /// repository, object id and permission name to ThrowSecurityAclException.
        /// </summary>
        static void CheckPermission(RepId repId, long objId, Permissions permission)
        {
            if (SecurityManager.SecurityFactory.GetCheckPermission().CheckRepObjectPermission(
                    repId, objId, permission))
                return;

            SecurityManager.SecurityHandler.ThrowSecurityAclException(repId, objId, permission.ToString());
        }

        /// <summary>
        /// Asks the security checker whether path permissions apply to a changeset, judged by its
        /// branch and owner.
        /// </summary>
        static bool IsPathPermissionsCheckNeeded(RepId repId, ChangesetInfo cset)
        {
            return SecurityManager.SecurityFactory.GetCheckPermission().IsPathPermissionsCheckNeeded(
                repId, cset.BranchId, cset.Owner);
        }

        /// <summary>
        /// Callers treat a null result as a changeset that does not exist and throw CmException.
        /// </summary>
        static ChangesetInfo GetChangesetByNumber(RepId repId, long csetId)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(repId, csetId);
        }
    }
}

/*
 * Builds the input for server-side triggers around repository operations and hands it to
 * TriggerRunner. The operations covered are branch, label, attribute, changeset, review,
 * repository, replication, add, checkin, security and merge. Each entry point first fetches the
 * triggers configured for its trigger type and phase, and returns before any other lookup when
 * there are none. Otherwise it creates a TriggerExecutionBlock and fills in the standard user,
 * machine and server variables plus configured trigger variables through AddStandardVariableBlock.
 * It then adds PLASTIC_* variables and, for some operations, Input lines for that operation, and
 * passes the block to ExecuteServerSideTriggers. Object details come from handlers fetched by name
 * from ServiceGarage, and the one piece of shared static state is a stateless merge helper.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Merge;

using Codice.CM.Interfaces;
using Codice.CM.Data;
using SecurityManager;
using Codice.CM.Server.Triggers;

namespace Codice.CM.Server
{
    /////////////////////////////////////////////////////////////////////////////
    //                               TriggerManager                            //
    /////////////////////////////////////////////////////////////////////////////
    internal class TriggerManager
    {
        #region Methods

        // CREATE BRANCH
        internal static void RunCreateBranchTriggers(EnumTriggerEventType eventtype,
            BranchInfo brInfo)
        {
            // GetTriggers returns null instead of an empty array when IsCloud1 is set, so every
            // entry point tests for both null and empty before doing any lookups.
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.mkbranch, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // The short and full branch names come from different fields depending on the phase;
            // see GetBranchNamesFromBranchInfo.
            string name;
            string fullName;
            GetBranchNamesFromBranchInfo(brInfo, eventtype, out name, out fullName);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.mkbranch, eventtype, fullName, GetRepName(brInfo));

            AddStandardVariableBlock(block);
            // The repository name is looked up again here from brInfo.RepId for the variable,
            // separately from the GetRepName call used for the block header.
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            block.Variables.Add("PLASTIC_REPOSITORY_NAME",
                    repHandler.GetRepositoryInfo(brInfo.RepId).Name);

            block.Variables.Add("PLASTIC_COMMENT", brInfo.Comment);
            block.Variables.Add("PLASTIC_BRANCH_NAME", name);
            block.Variables.Add("PLASTIC_FULL_BRANCH_NAME", fullName);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        /// <summary>
        /// Derives the short and full branch names for mkbranch triggers. In the after phase
        /// branchInfo.Name is read as the full path, and the short name is its last segment. In the
        /// before phase Name is read as the short name, and the full name is built from the parent
        /// branch. Example: after with Name "/main/task1" gives "task1" and "/main/task1". Before
        /// with Name "task1" and parent "/main" gives "task1" and "/main/task1".
        /// </summary>
        static void GetBranchNamesFromBranchInfo(
            BranchInfo branchInfo,
            EnumTriggerEventType eventtype,
            out string branchName,
            out string fullBranchName)
        {
            // After the branch exists its Name already holds the full path, so no parent lookup is
            // needed.
            if (eventtype == EnumTriggerEventType.after)
            {
                branchName = GetChildBranchNameFromFullBranchName(branchInfo.Name);
                fullBranchName = branchInfo.Name;
                return;
            }

            // Before creation only the new child name is known, so the full name has to be
            // assembled from the parent branch.
            branchName = branchInfo.Name;

            BranchInfo parentBranchInfo = GetBranchInfo(
                branchInfo.RepId,
                branchInfo.ParentBranch);

            // When the parent lookup returns null, the prefix is empty, so "task1" becomes
            // "/task1".
            fullBranchName = string.Concat(
                parentBranchInfo != null ? parentBranchInfo.Name : "",
                '/',
                branchInfo.Name);
        }

        // CREATE LABEL 
        internal static void RunCreateMarkerTriggers(EnumTriggerEventType eventtype, MarkerInfo mkInfo)
        {
            // Label creation also publishes the labelled changeset's number and owner, which
            // requires an extra changeset lookup.
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.mklabel, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.mklabel, eventtype, mkInfo.Name, GetRepName(mkInfo));

            AddStandardVariableBlock(block);
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            block.Variables.Add("PLASTIC_REPOSITORY_NAME",
                    repHandler.GetRepositoryInfo(mkInfo.RepId).Name);
            block.Variables.Add("PLASTIC_LABEL_NAME", mkInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", mkInfo.Comment);

            // The label stores a changeset number, so it is resolved to a ChangesetInfo to reach
            // ChangesetId and Owner; the lookup result is used without a null check.
            ChangesetInfo chInfo = DataQueryFactory.Get().FindChangesetByNumber(mkInfo.RepId, mkInfo.Changeset);

            block.Variables.Add("PLASTIC_CHANGESET_NUMBER", chInfo.ChangesetId.ToString());

            // The owner SEID is turned into a readable user name through the security name
            // resolver.
            block.Variables.Add("PLASTIC_CHANGESET_OWNER", SecurityFactory.GetNameFromSeid().GetNameFromSeid(chInfo.Owner));

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        // NEW BRANCH ATTRIBUTE 
        internal static void RunCreateAttributeTriggers(EnumTriggerEventType eventtype,
            AttributeInfo attInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.mkatt, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // The repository name is resolved once and reused for both the block header and
            // PLASTIC_REPOSITORY_NAME.
            string repName = GetRepName(attInfo);
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.mkatt, eventtype, attInfo.Name, repName);

            AddStandardVariableBlock(block);
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repName);

            block.Variables.Add("PLASTIC_ATTRIBUTE_NAME", attInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", attInfo.Comment);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        // MODIFY BRANCH ATTRIBUTE 
        internal static void RunChangeAttributeValueTriggers(
            EnumTriggerEventType eventtype, 
            RepId repId,
            long attributeId,
            LongArray objectIds, 
            string[] attributeValues)
        {
            // Attribute value changes carry one Input line per affected object rather than a
            // single object name.
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.chattvalue, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            IAttributeHandler attHandler = (IAttributeHandler)
                ServiceGarage.Get().FindExternalService("AttributeHandler");

            // Repository and attribute are resolved from ids because this entry point receives
            // only ids, not info objects.
            RepositoryInfo repInfo = repHandler.GetRepositoryInfo(repId);
            AttributeInfo attInfo = attHandler.GetAttributeInfo(repId, attributeId);

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.chattvalue, eventtype, attInfo.Name, repInfo.Name);

            AddStandardVariableBlock(block);
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repInfo.Name);
            block.Variables.Add("PLASTIC_ATTRIBUTE_NAME", attInfo.Name);

            // Fetches the attribute's current realizations for the target objects. In the before
            // phase these are the old values compared against attributeValues; in the after phase
            // they are the values already stored.
            IList<AttributeRealizationInfo> infoList = attHandler.GetAttributeRealizationForObjects(
                repId, attInfo.Name, objectIds.Data);
            // The phase decides the line format: before produces oldvalue/newvalue pairs, and
            // after produces the current value only.
            block.Input.AddRange(GetAttributeTriggerInputInfo(eventtype, repId, attInfo.Name, infoList, objectIds, attributeValues));                

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        // REMOVE CHANGESET TRIGGERS
        internal static void RunRemoveChangesetTriggers(EnumTriggerEventType eventtype, ChangesetInfo changesetInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.rmchangeset, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // Repository and branch are fetched from the changeset's RepId and BranchId so that
            // their names can be exposed.
            RepositoryInfo repInfo = GetRepositoryInfo(changesetInfo.RepId);
            BranchInfo branchInfo = GetBranchInfo(changesetInfo.RepId,changesetInfo.BranchId);

            // The block's object name is the changeset's Id, while PLASTIC_CHANGESET_NUMBER below
            // uses its ChangesetId property.
            var block = new TriggerExecutionBlock(EnumTriggerType.rmchangeset, eventtype, changesetInfo.Id.ToString(), repInfo.Name);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", repInfo.Id.ToString());
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repInfo.Name);
            block.Variables.Add("PLASTIC_CHANGESET_NUMBER", changesetInfo.ChangesetId.ToString());
            block.Variables.Add(
                "PLASTIC_CHANGESET_OWNER",
                SecurityFactory.GetNameFromSeid().GetNameFromSeid(changesetInfo.Owner));
            // Only the last path segment of the branch is exposed here; no full-branch variable is
            // added for changeset removal.
            block.Variables.Add(
                "PLASTIC_BRANCH_NAME",
                GetChildBranchNameFromFullBranchName(branchInfo.Name));
            block.Variables.Add("PLASTIC_COMMENT", changesetInfo.Comment);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        // REMOVE BRACH
        internal static void RunRemoveBranchTriggers(EnumTriggerEventType eventtype, BranchInfo branchInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.rmbranch, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            var repInfo = GetRepositoryInfo(branchInfo.RepId);

            var block = new TriggerExecutionBlock(EnumTriggerType.rmbranch, eventtype, branchInfo.Name, repInfo.Name);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", repInfo.Id.ToString());
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repInfo.Name);
            // The short name is the text after the last '/', so "/main/task1" yields "task1",
            // while PLASTIC_FULL_BRANCH_NAME keeps the whole path.
            block.Variables.Add(
                "PLASTIC_BRANCH_NAME",
                GetChildBranchNameFromFullBranchName(branchInfo.Name));
            block.Variables.Add("PLASTIC_FULL_BRANCH_NAME", branchInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", branchInfo.Comment);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        // REMOVE LABEL
        internal static void RunRemoveLabelTriggers(EnumTriggerEventType eventtype, MarkerInfo labelInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.rmlabel, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            var repInfo = GetRepositoryInfo(labelInfo.RepId);

            var block = new TriggerExecutionBlock(EnumTriggerType.rmlabel, eventtype, labelInfo.Name, repInfo.Name);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", repInfo.Id.ToString());
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repInfo.Name);
            block.Variables.Add("PLASTIC_LABEL_NAME", labelInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", labelInfo.Comment);

            // As with label creation, the label's changeset number is resolved to a ChangesetInfo
            // to publish its number, owner and branch.
            ChangesetInfo chInfo = DataQueryFactory.Get().FindChangesetByNumber(labelInfo.RepId, labelInfo.Changeset);

            block.Variables.Add("PLASTIC_CHANGESET_NUMBER", chInfo.ChangesetId.ToString());
            block.Variables.Add("PLASTIC_CHANGESET_OWNER", SecurityFactory.GetNameFromSeid().GetNameFromSeid(chInfo.Owner));

            // The branch comes from the changeset the label points to, not from the label itself.
            BranchInfo brInfo = GetBranchInfo(chInfo.RepId, chInfo.BranchId);

            block.Variables.Add("PLASTIC_BRANCH_NAME", GetChildBranchNameFromFullBranchName(brInfo.Name));

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        // REMOVE ATTRIBUTE
        internal static void RunRemoveAttributeTriggers(EnumTriggerEventType eventtype, AttributeInfo attributeInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.rmattribute, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            var repInfo = GetRepositoryInfo(attributeInfo.RepId);

            var block = new TriggerExecutionBlock(EnumTriggerType.rmattribute, eventtype, attributeInfo.Name, repInfo.Name);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_REPOSITORY_ID", repInfo.Id.ToString());
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repInfo.Name);
            block.Variables.Add("PLASTIC_ATTRIBUTE_NAME", attributeInfo.Name);
            block.Variables.Add("PLASTIC_COMMENT", attributeInfo.Comment);
            
            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        //Create review triggers
        internal static void RunCreateReviewTriggers(EnumTriggerEventType eventtype, ReviewInfo reviewInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.mkreview, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // The review title serves as the block's object name.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.mkreview, eventtype, reviewInfo.Title, GetRepName(reviewInfo));

            AddStandardVariableBlock(block);

            AddReviewVariableBlock(block, reviewInfo);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        //Edit review triggers
        internal static void RunEditReviewTriggers(EnumTriggerEventType eventtype, ReviewInfo reviewInfo, ReviewCommentInfo reviewCommentInfo, string commentAction)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.editreview, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // Edits without a comment object still run the triggers, with an empty
            // PLASTIC_REVIEW_COMMENT.
            var commentText = reviewCommentInfo == null ? string.Empty : reviewCommentInfo.Comment;
            var block = BuildEditReviewTriggerExecutionBlock(eventtype, reviewInfo, commentText, commentAction);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        /// <summary>
        /// Publishing a new review comment runs the editreview triggers with comment action
        /// "Create". The review is loaded inside a transacted call, and if it is not found the
        /// method returns without running anything.
        /// </summary>
        internal static void RunCreateCodeReviewCommentTriggers(EnumTriggerEventType eventtype, RepId repId, long reviewId, string comment)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.editreview, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // RunFunc wraps the data query in a server transaction and returns its result to the
            // caller.
            var reviewInfo = ExecuteServerTransactedCall.RunFunc<ReviewInfo>(() => DataQueryFactory.Get().GetReviewInfo(repId, reviewId));
            if (reviewInfo == null) return;

            var block = BuildEditReviewTriggerExecutionBlock(eventtype, reviewInfo, comment, "Create");

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        /// <summary>
        /// Handles replies the same way as new comments. The review is reached through the parent
        /// comment's ReviewId, and both lookups happen inside one transacted call.
        /// </summary>
        internal static void RunCreateCodeReviewCommentReplyTriggers(EnumTriggerEventType eventtype, RepId repId, long parentCommentId, string comment)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.editreview, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            var reviewInfo = ExecuteServerTransactedCall.RunFunc<ReviewInfo>(() =>
            {
                var parentCommentInfo = DataQueryFactory.Get().GetCodeReviewCommentInfo(repId, parentCommentId);
                // A missing parent comment makes the whole lookup yield null, which the check
                // after the call turns into an early return.
                if (parentCommentInfo == null) return null;

                return DataQueryFactory.Get().GetReviewInfo(repId, parentCommentInfo.ReviewId);
            });
            if (reviewInfo == null) return;

            var block = BuildEditReviewTriggerExecutionBlock(eventtype, reviewInfo, comment, "Create");

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        internal static void RunCreateRepositoryTriggers(EnumTriggerEventType eventtype, string repName)
        {
            // Triggers are read straight from DataQueryFactory here rather than through
            // GetTriggers, so neither the IsCloud1 check nor the transacted wrapper of GetTriggers
            // applies to this call.
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(EnumTriggerType.mkrep, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            // At creation time only the name exists, so it fills both the object-name slot and the
            // repository-name slot of the block.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.mkrep, eventtype, repName, repName);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repName);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        internal static void RunRemoveRepositoryTriggers(
            EnumTriggerEventType eventtype, RepId repId, string repName)
        {
            // Removal receives both id and name because the repository is being deleted; both
            // values are published as given, with no lookup.
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.rmrep, eventtype);

            if (triggers == null || triggers.Length == 0) return;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.rmrep, eventtype, repName, repName);

            AddStandardVariableBlock(block);
            block.Variables.Add("PLASTIC_REPOSITORY_ID", repId.ToString());
            block.Variables.Add("PLASTIC_REPOSITORY_NAME", repName);

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        //REPLICATION READ BEFORE
        internal static void RunReplicationReadBeforeTriggers(BranchInfo brInfo, RepositoryInfo repInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.replicationread, EnumTriggerEventType.before);

            if (triggers == null || triggers.Length == 0) return;

            // Replication blocks have an empty object name; the replicated branch is carried in
            // PLASTIC_BRANCH instead.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.replicationread, EnumTriggerEventType.before, 
                string.Empty, repInfo.Name);

            AddStandardVariableBlock(block);

            // BuildBranchSpec yields an empty string when either argument is null, so the variable
            // is always added, possibly empty.
            string branchSpec = BuildBranchSpec(brInfo, repInfo);

            block.Variables.Add("PLASTIC_BRANCH", branchSpec);                      

            ExecuteServerSideTriggers(EnumTriggerEventType.before, triggers, block);
        }

        //REPLICATION READ AFTER
        internal static void RunReplicationReadAfterTriggers(BranchInfo brInfo, RepositoryInfo repInfo)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.replicationread, EnumTriggerEventType.after);

            if (triggers == null || triggers.Length == 0) return;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.replicationread, EnumTriggerEventType.after, 
                string.Empty, repInfo.Name);

            AddStandardVariableBlock(block);

            string branchSpec = BuildBranchSpec(brInfo, repInfo);

            block.Variables.Add("PLASTIC_BRANCH", branchSpec);

            ExecuteServerSideTriggers(EnumTriggerEventType.after, triggers, block);
        }

        internal static void RunReplicationWriteBeforeTriggers(BranchInfo brInfo, RepositoryInfo repInfo, ReplicationOperationInfo repSource)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.replicationwrite, EnumTriggerEventType.before); ;

            if (triggers == null || triggers.Length == 0) return;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.replicationwrite, EnumTriggerEventType.before,
                string.Empty, repInfo.Name);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_BRANCH", BuildBranchSpec(brInfo, repInfo));
            // The source is formatted as "rep:NAME@SERVER" by BuildRepSourceSpec.
            block.Variables.Add("PLASTIC_REPLICATION_SOURCE", BuildRepSourceSpec(repSource.Source));

            ExecuteServerSideTriggers(EnumTriggerEventType.before, triggers, block);
        }

        internal static void RunReplicationWriteAfterTriggers(BranchInfo brInfo, RepositoryInfo repInfo, long replicationId)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.replicationwrite, EnumTriggerEventType.after);

            if (triggers == null || triggers.Length == 0) return;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.replicationwrite, EnumTriggerEventType.after,
                string.Empty, repInfo.Name);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_BRANCH", BuildBranchSpec(brInfo, repInfo));
            // The after phase publishes the replication id in place of the source spec used in the
            // before phase.
            block.Variables.Add("PLASTIC_REPLICATION_ID", replicationId.ToString());

            ExecuteServerSideTriggers(EnumTriggerEventType.after, triggers, block);
        }

        internal static void RunAddItemBeforeTriggers(TreeChangedNode changed, string comment)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.add, EnumTriggerEventType.before);
            if (triggers == null || triggers.Length == 0)
                return;

            // The changed tree is walked by OperationsInTree, and each path it reports as added
            // becomes one Input line.
            OperationsInTree operationsInTree = new OperationsInTree();
            operationsInTree.ProcessChanges(changed);

            // The repository name is taken from the changed node's revision through GetRepName,
            // which returns null when RevInfo is null.
            TriggerExecutionBlock block = new TriggerExecutionBlock(EnumTriggerType.add, EnumTriggerEventType.before, string.Empty, GetRepName(changed.RevInfo));
            block.Input.AddRange(operationsInTree.GetAddedPaths());

            AddStandardVariableBlock(block);
            block.Variables.Add("PLASTIC_COMMENT", comment);
            ExecuteServerSideTriggers(EnumTriggerEventType.before, triggers, block);
        }

        internal static void RunAddItemAfterTriggers(RepId repId, long brId, Dictionary<object, ItemChanged> items, string comment)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.add, EnumTriggerEventType.after);
            if (triggers == null || triggers.Length == 0)
                return;

            // GetRepositoryName swallows lookup failures and returns the UNDEFINED_REP_NAME
            // constant. The GetRepositoryInfo call below is not guarded, and its result is needed
            // for FillRevInfoBlock.
            TriggerExecutionBlock block = new TriggerExecutionBlock(EnumTriggerType.add, EnumTriggerEventType.after, string.Empty, GetRepositoryName(repId));

            RepositoryInfo repInfo = GetRepositoryInfo(repId);
            FillRevInfoBlock(repInfo, brId, block, items);

            AddStandardVariableBlock(block);
            block.Variables.Add("PLASTIC_COMMENT", comment);

            ExecuteServerSideTriggers(EnumTriggerEventType.after, triggers, block);
        }

        /// <summary>
        /// Builds checkin triggers for both phases; changesets is used only after the checkin and
        /// pendingMergeLinks only before it.
        /// </summary>
        internal static void RunCheckInTriggers(RepId repId, long brId, EnumTriggerEventType eventtype,
            Dictionary<object, ItemChanged> items, string changesets, string comment,
            PendingMergeLink[] pendingMergeLinks)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.checkin, eventtype);
            if (triggers == null || triggers.Length == 0)
                return;
            TriggerExecutionBlock block = new TriggerExecutionBlock(EnumTriggerType.checkin, eventtype, string.Empty, GetRepositoryName(repId));

            RepositoryInfo repInfo = GetRepositoryInfo(repId);
            FillRevInfoBlock(repInfo, brId, block, items);

            AddStandardVariableBlock(block);
            block.Variables.Add("PLASTIC_COMMENT", comment);
            // The changeset list arrives newline-separated and is published semicolon-separated,
            // so "a\nb" becomes "a;b".
            if (eventtype == EnumTriggerEventType.after)
                block.Variables.Add("PLASTIC_CHANGESET", changesets.Replace('\n', ';'));

            
            // Pending merge links are serialized with the repository name and server so that
            // triggers can identify the link targets.
            if (eventtype == EnumTriggerEventType.before)
                block.Variables.Add("PLASTIC_PENDING_MERGE_LINKS",
                    PendingMergeLinkStringSerializer.ConvertMergeLinksToString(
                        pendingMergeLinks, repInfo.Name, repInfo.Server));

            // A branch id of -1 marks the checkin as a shelve; see IsShelve.
            block.Variables.Add("PLASTIC_SHELVE", IsShelve(brId));

            ExecuteServerSideTriggers(eventtype, triggers, block);
        }

        internal static void RunSecurityTriggers(
            CmSecurityException cmSecurityException)
        {
            TriggerInfo[] triggers = GetTriggers(
                EnumTriggerType.security, EnumTriggerEventType.after);
            if (triggers == null || triggers.Length == 0)
                return;

            // Security triggers have no object or repository in the header; repository variables
            // are added below only when the exception carries a valid RepId.
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.security, EnumTriggerEventType.after, string.Empty, null);

            AddStandardVariableBlock(block);

            block.Variables.Add("PLASTIC_MESSAGE", cmSecurityException.Message);

            // Only ACL exceptions carry permissions, object description and repository; plain
            // security exceptions publish just the message.
            if (cmSecurityException is CmSecurityAclException)
            {
                CmSecurityAclException acl = cmSecurityException as CmSecurityAclException;
                block.Variables.Add("PLASTIC_PERMISSIONS", acl.Permissions);
                block.Variables.Add("PLASTIC_OBJECT", acl.SOTDescription);
                if (!acl.RepId.Equals(RepId.Invalid))
                {
                    block.Variables.Add("PLASTIC_REPOSITORY_ID", acl.RepId.ToString());
                    block.Variables.Add("PLASTIC_REPOSITORY_NAME", GetRepositoryName(acl.RepId));
                }
            }

            ExecuteServerSideTriggers(EnumTriggerEventType.after, triggers, block);
        }

        /// <summary>
        /// The merge-to variant has no merge result yet, so it passes null, and FillMergeVariables
        /// and FillMergeInput receive that null result.
        /// </summary>
        internal static void RunBeforeMergeToTriggers(MergeSource source)
        {
            RunBeforeMergeTriggers(source, null);
        }

        internal static void RunBeforeMergeTriggers(MergeSource source, MergeResult result)
        {
            TriggerInfo[] triggers = GetTriggers(EnumTriggerType.merge, EnumTriggerEventType.before);
            if (triggers == null || triggers.Length == 0)
                return;

            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.merge, EnumTriggerEventType.before,
                string.Empty, source.repInfo.Name);

            AddStandardVariableBlock(block);

            // The static contributor helper lets the merge variable builder look up labels,
            // changesets, branches and the server name through the service handlers.
            MergeTriggerVariables.FillMergeVariables(source, result, block.Variables, mMergeContributorExtendedInfo);
            MergeTriggerInput.FillMergeInput(result, block.Input);

            ExecuteServerSideTriggers(EnumTriggerEventType.before, triggers, block);
        }

        #endregion

        #region Private

        /// <summary>
        /// Adds the review variables shared by create and edit review triggers. PLASTIC_REVIEW_ID
        /// is omitted when the id is -1, and the assignee is omitted when null. A branch target
        /// publishes the branch name; any other target type publishes TargetId as a changeset
        /// value.
        /// </summary>
        private static void AddReviewVariableBlock(
            TriggerExecutionBlock block, ReviewInfo reviewInfo)
        {
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");

            if (reviewInfo.Id != -1L)
                block.Variables.Add("PLASTIC_REVIEW_ID", reviewInfo.Id.ToString());
            block.Variables.Add("PLASTIC_REPOSITORY_NAME",
                    repHandler.GetRepositoryInfo(reviewInfo.RepId).Name);
            block.Variables.Add("PLASTIC_REVIEW_TITLE", reviewInfo.Title);
            block.Variables.Add("PLASTIC_REVIEW_STATUS", GetStatusNameFromId(reviewInfo.StatusId));

            if (reviewInfo.Assignee != null)
                block.Variables.Add("PLASTIC_REVIEW_ASSIGNEE", SecurityFactory.GetNameFromSeid().GetNameFromSeid(reviewInfo.Assignee));

            if (reviewInfo.TargetType == ObjectType.Branch)
            {
                block.Variables.Add("PLASTIC_REVIEW_TARGET_TYPE", "branch");
                IBranchHandler branchHandler = (IBranchHandler)
                    ServiceGarage.Get().FindExternalService("BranchHandler");
                block.Variables.Add("PLASTIC_REVIEW_TARGET",
                    branchHandler.GetBranchInfo(reviewInfo.RepId, reviewInfo.TargetId).Name);
            }
            else
            {
                block.Variables.Add("PLASTIC_REVIEW_TARGET_TYPE", "changeset");
                block.Variables.Add("PLASTIC_REVIEW_TARGET", reviewInfo.TargetId.ToString());
            }
        }

        private static void AddReviewCommentVariablesBlock(
            TriggerExecutionBlock block, string commentText, string commentAction)
        {
            block.Variables.Add("PLASTIC_REVIEW_COMMENT_ACTION", commentAction);
            block.Variables.Add("PLASTIC_REVIEW_COMMENT", commentText);
        }

        /// <summary>
        /// Maps a review status id to its display name: 0 gives "Under review", 1 gives "Reviewed",
        /// and any other value, such as 2 or -1, gives "Rework required".
        /// </summary>
        private static string GetStatusNameFromId(int statusId)
        {
            if (statusId == 0)
                return "Under review";
            if (statusId == 1)
                return "Reviewed";

            return "Rework required";
        }

        private static string BuildBranchSpec(BranchInfo brInfo, RepositoryInfo repInfo)
        {
            if (brInfo == null || repInfo == null)
                return string.Empty;

            return brInfo.BranchName + "@" + "rep:" + repInfo.GetRepSpec();
        }

        private static string BuildRepSourceSpec(ReplicationSourceInfo repSourceInfo)
        {
            return "rep:" + repSourceInfo.RepositoryName + "@" + repSourceInfo.Server;
        }

        private static RepositoryInfo GetRepositoryInfo(RepId repId)
        {
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            return repHandler.GetRepositoryInfo(repId);
        }

        private class BranchCache
        {
            public BranchInfo GetBranchInfo(RepId repId, long brId)
            {
                string key = string.Format("brId:{0}@repId:{1}", brId, repId);
                BranchInfo brInfo = (BranchInfo)mTable[key];
                if (brInfo == null)
                {
                    IBranchHandler branchHandler = (IBranchHandler)
                        ServiceGarage.Get().FindExternalService("BranchHandler");
                    brInfo = branchHandler.GetBranchInfo(repId, brId);
                    if (brInfo != null)
                        mTable.Add(key, brInfo);
                }
                return brInfo;
            }

            Hashtable mTable = new Hashtable();
        }

        /// <summary>
        /// Adds one Input line per changed item in the form
        /// PATH#br:BRANCH;changeset:CH@rep:REPNAME@repserver:SERVER. Example: path "/src/a.cs" on
        /// branch "/main", changeset 12, repository "code" on server "host1" gives
        /// "/src/a.cs#br:/main;changeset:12@rep:code@repserver:host1". Null or empty items add
        /// nothing.
        /// </summary>
        private static void FillRevInfoBlock(RepositoryInfo repInfo,
            long brId, TriggerExecutionBlock block, Dictionary<object, ItemChanged> items)
        {
            if (items == null || items.Count == 0)
                return;

            BranchCache brCache = new BranchCache();

            foreach(ItemChanged item in items.Values)
            {
                RevisionInfo revInfo = item.RevInfo;

                // Items without revision info are reported with changeset -1.
                long ch = -1;
                if (revInfo != null)
                    ch = revInfo.Changeset;

                // Every item uses the same brId, so the cache turns the per-item branch lookup
                // into a single handler call when the branch exists.
                string brSpec = GetBranchNameFromCache(brCache, repInfo.Id, brId);

                string entry = string.Format("{0}#br:{1};changeset:{2}@rep:{3}@repserver:{4}",
                    item.Path, brSpec, ch, repInfo.Name, repInfo.Server);

                block.Input.Add(entry);
            }
        }

        /// <summary>
        /// Returns the string form because block variables are strings; -1 means shelve, and every
        /// other id means a regular checkin.
        /// </summary>
        private static string IsShelve(long brId)
        {
            if (brId == -1L)
                return "true";

            return "false";
        }

        private static string GetBranchNameFromCache(
            BranchCache brCache, RepId repId, long brId)
        {
            BranchInfo brInfo = brCache.GetBranchInfo(repId, brId);
            if (brInfo == null)
                return string.Empty;

            return brInfo.Name;
        }

        /// <summary>
        /// Returns the text after the last '/': "/main/task1" gives "task1", "main" is returned
        /// unchanged, and a trailing slash yields an empty string.
        /// </summary>
        private static string GetChildBranchNameFromFullBranchName(string fullBrName)
        {
            int idx = fullBrName.LastIndexOf('/');
            if (idx < 0)
                return fullBrName;

            return fullBrName.Substring(idx + 1);
        }
        
        /// <summary>
        /// Any exception from the service lookup or repository query is caught, and the placeholder
        /// name is returned so that trigger building can continue.
        /// </summary>
        static string GetRepositoryName(RepId repId)
        {
            try
            {
                IRepositoryHandler repHandler = (IRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");
                return repHandler.GetRepositoryInfo(repId).Name;
            }
            catch
            {
                return UNDEFINED_REP_NAME;
            }
        }

        static BranchInfo GetBranchInfo(RepId repId, long branchId)
        {
            IBranchHandler branchHandler = (IBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
            return branchHandler.GetBranchInfo(repId, branchId);
        }

        /// <summary>
        /// A null object yields a null repository name instead of a lookup.
        /// </summary>
        private static string GetRepName(ObjectInRepInfo objectInRep)
        {
            if (objectInRep == null)
                return null;

            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            return repHandler.GetRepositoryInfo(objectInRep.RepId).Name;
        }

        /// <summary>
        /// Adds the variables every trigger receives: the user, the client machine and the full
        /// server name. Name/value pairs configured in ServerConf are added to
        /// block.TriggerVariables, a collection separate from Variables.
        /// </summary>
        private static void AddStandardVariableBlock(TriggerExecutionBlock block)
        {
            block.Variables.Add("PLASTIC_USER", GetCurrentUserName());
            block.Variables.Add("PLASTIC_CLIENTMACHINE", CmCallContext.Current.GetMachineName());
            block.Variables.Add("PLASTIC_SERVER", ServerSettings.Get().GetFullServer());

            TriggerVariable[] conf = ServerConf.Get().GetTriggerVariables();
            if ((conf == null) || (conf.Length == 0))
                return;

            foreach (TriggerVariable triggerVariable in conf)
            {
                block.TriggerVariables.Add(triggerVariable.name, triggerVariable.value);
            }
        }

        /// <summary>
        /// Returns an empty user name when there is no call context or no user in it, rather than
        /// failing.
        /// </summary>
        private static string GetCurrentUserName()
        {
            CmCallContext context = CmCallContext.Current.Get();
            if (context == null)
                return string.Empty;

            SEID user = CmCallContext.Current.GetUser();
            if (user == null)
                return string.Empty;

            return SecurityFactory.GetNameFromSeid().GetNameFromSeid(user);
        }

        /// <summary>
        /// Chooses the line format by phase; the realizations passed in hold old values before the
        /// change and stored values after it.
        /// </summary>
        private static ICollection GetAttributeTriggerInputInfo(
            EnumTriggerEventType eventtype, 
            RepId repId, 
            string attName, 
            IList<AttributeRealizationInfo> attrealizations,
            LongArray objectIds,
            string[] attributeValues)
        {
            List<string> info = new List<string>();            

            RepObjectTypeRetriever ottrieve = new RepObjectTypeRetriever();

            if (eventtype == EnumTriggerEventType.after)
                return GetAfterTriggerAttributeInfo(repId, attrealizations, info, ottrieve);
            else
                return GetBeforeTriggerAttributeInfo(repId, attName, attrealizations, objectIds, attributeValues, info, ottrieve);
        }

        /// <summary>
        /// Pairs each object id with its new value by index, so attributeValues must be at least as
        /// long as objectIds. Old values come from the realizations, skipping null entries.
        /// Duplicate ids in either source make Dictionary.Add throw. Example: branch "/main/t",
        /// attribute "status", old "open", new "done" gives br:/main/t attribute:"status"
        /// oldvalue:"open" newvalue:"done".
        /// </summary>
        private static ICollection GetBeforeTriggerAttributeInfo(
            RepId repId, string attName, IList<AttributeRealizationInfo> attrealizations, 
            LongArray objectIds, string[] attributeValues, 
            List<string> info, RepObjectTypeRetriever ottrieve)
        {
            Dictionary<long, string> newvals = new Dictionary<long, string>();
            Dictionary<long, string> oldvals = new Dictionary<long, string>();

            for (int i = 0; i < objectIds.Length; i++)
            {
                newvals.Add(objectIds.Data[i], attributeValues[i]);
            }

            foreach (AttributeRealizationInfo attrealization in attrealizations)
            {
                if (attrealization == null)
                    continue;

                oldvals.Add(attrealization.SourceObject.Id,
                    attrealization.Value);
            }

            // One line per requested object, in objectIds order; an object without an existing
            // realization reports an empty oldvalue.
            for (int i = 0; i < objectIds.Length; i++)
            {
                string newval = string.Empty;
                string oldval = string.Empty;

                if (newvals.ContainsKey(objectIds.Data[i]))
                    newval = newvals[objectIds.Data[i]];

                if (oldvals.ContainsKey(objectIds.Data[i]))
                    oldval = oldvals[objectIds.Data[i]];

                info.Add(
                    string.Format(
                    "{0} " + "attribute:\"{1}\" " 
                    + "oldvalue:\"{2}\" " + "newvalue:\"{3}\"",
                    GetAttributeSourceInfo(repId, ottrieve.Get(repId, objectIds.Data[i]), objectIds.Data[i]),
                    attName, oldval, newval));
            }

            return info;
        }

        /// <summary>
        /// Emits one line per realization in the form SOURCE attribute:"NAME" value:"VALUE", taking
        /// the name and value from the realization itself.
        /// </summary>
        private static ICollection GetAfterTriggerAttributeInfo(
            RepId repId, IList<AttributeRealizationInfo> attrealizations,
            List<string> info, RepObjectTypeRetriever ottrieve)
        {
            foreach (AttributeRealizationInfo attrealization in attrealizations)
            {
                info.Add(
                    string.Format(
                    "{0} " + "attribute:\"{1}\" " + "value:\"{2}\"",
                    GetAttributeSourceInfo(repId, ottrieve.Get(repId, attrealization.SourceObject.Id), 
                    attrealization.SourceObject.Id),
                    attrealization.AttributeName, attrealization.Value));
            }

            return info;
        }

        /// <summary>
        /// Looks up an object's type inside a server transaction. Because the transacted delegate
        /// takes no parameters, Get stores its arguments in fields that DoGet reads, and DoGet
        /// writes the result to a field that Get returns. One instance is reused across a loop, and
        /// each call overwrites the fields before running.
        /// </summary>
        private class RepObjectTypeRetriever
        {
            internal ObjectType Get(RepId repId, long objid)
            {
                mRepId = repId;
                mObjId = objid;

                ExecuteServerTransactedCall.Run(
                    new ExecuteServerTransactedCall.TransactedDelegate(DoGet));

                return mObjectType;
            }

            private void DoGet()
            {
                mObjectType = DataQueryFactory.Get().GetObjectType(mRepId, mObjId);
            }

            private ObjectType mObjectType;

            private RepId mRepId;
            private long mObjId;
        }

        /// <summary>
        /// Formats an attribute's source object as "br:BRANCHNAME", "cs:NUMBER" or "lb:LABELNAME".
        /// Any other object type yields an empty string.
        /// </summary>
        private static string GetAttributeSourceInfo(RepId repId, ObjectType type, long id)
        {
            string ret = string.Empty;

            switch (type)
            {
                case ObjectType.Branch:
                    IBranchHandler branchHandler = (IBranchHandler)
                        ServiceGarage.Get().FindExternalService("BranchHandler");

                    BranchInfo brInfo = branchHandler.GetBranchInfo(
                        repId, id);

                    ret = string.Format("{0}:{1}", 
                        "br", brInfo.BranchName);
                    break;

                case ObjectType.ChangeSet:
                    IItemHandler itemHandler = (IItemHandler)
                        ServiceGarage.Get().FindExternalService("ItemHandler");

                    // A changeset is reached by turning its object id into a GUID first, because
                    // the handler's changeset lookup here takes a GUID.
                    Guid[] guids = itemHandler.GetObjectGuids(
                        repId, new LongArray(new long[] { id }));

                    ChangesetInfo chInfo = itemHandler.GetChangesetInfo(
                        repId, guids[0]);

                    ret = string.Format("{0}:{1}",
                        "cs", chInfo.ChangesetId);
                    break;
                case ObjectType.Marker:
                    IMarkerHandler markerHandler = (IMarkerHandler)
                        ServiceGarage.Get().FindExternalService("MarkerHandler");

                    MarkerInfo mkInfo = markerHandler.GetMarkerInfo(repId,id);

                    ret = string.Format("{0}:{1}",
                        "lb", mkInfo.Name);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Builds the editreview block used by review edits, new comments and comment replies:
        /// standard variables, then review variables, then the comment action and text.
        /// </summary>
        private static TriggerExecutionBlock BuildEditReviewTriggerExecutionBlock(EnumTriggerEventType eventtype, Codice.CM.Common.ReviewInfo reviewInfo, string commentText, string commentAction)
        {
            TriggerExecutionBlock block = new TriggerExecutionBlock(
                EnumTriggerType.editreview, eventtype, reviewInfo.Title, GetRepName(reviewInfo));

            AddStandardVariableBlock(block);

            AddReviewVariableBlock(block, reviewInfo);

            AddReviewCommentVariablesBlock(block, commentText, commentAction);
            return block;
        }

        /// <summary>
        /// Returns null when IsCloud1 is set, which makes every caller skip its triggers; otherwise
        /// the trigger query runs inside a server transaction.
        /// </summary>
        static TriggerInfo[] GetTriggers(EnumTriggerType triggerType, EnumTriggerEventType eventType)
        {
            if (ServerConf.Get().IsCloud1())
                return null;

            return ExecuteServerTransactedCall.RunFunc<TriggerInfo[]>(() => DataQueryFactory.Get().GetTriggers(triggerType, eventType));
        }

        /// <summary>
        /// Every entry point funnels through here, and the IsCloud2 setting decides whether
        /// TriggerRunner runs the triggers as Cloud or as Server.
        /// </summary>
        static void ExecuteServerSideTriggers(EnumTriggerEventType eventType, TriggerInfo[] triggers, TriggerExecutionBlock block)
        {
            TriggerRunner.ExecuteServerSideTriggers(eventType, triggers, block, ServerConf.Get().IsCloud2() ? TriggerRunner.RunBy.Cloud : TriggerRunner.RunBy.Server);
        }


        #endregion

        #region private class variables

        /// <summary>
        /// All members are static, so this instance constructor is not needed by any of the
        /// methods.
        /// </summary>
        public TriggerManager()
        { }
        
        /// <summary>
        /// Returned by GetRepositoryName when the repository lookup throws.
        /// </summary>
        private const string UNDEFINED_REP_NAME = "(UNDEFINED_REPOSITORY_NAME)";
        /// <summary>
        /// Adapter that answers the merge variable builder's requests for labels, changeset infos,
        /// branch infos and the full server name through the service handlers. The members are
        /// explicit interface implementations, so they are reachable only through
        /// IContributorExtendedInfo.
        /// </summary>
        private class MergeContributorExtendedInfo : MergeTriggerVariables.IContributorExtendedInfo
        {
            MarkerInfo[] MergeTriggerVariables.IContributorExtendedInfo.GetLabels(RepId repId)
            {
                IMarkerHandler markerHandler = (IMarkerHandler)
                    ServiceGarage.Get().FindExternalService("MarkerHandler");
                return markerHandler.GetMarkerList(repId);
            }
            List<ChangesetInfo> MergeTriggerVariables.IContributorExtendedInfo.GetChangesetsInfo(RepId repId, List<long> csetIds)
            {
                IItemHandler itemHandler = (IItemHandler)
                    ServiceGarage.Get().FindExternalService("ItemHandler");
                return itemHandler.GetChangesetsInfo(repId, csetIds);
            }
            List<BranchInfo> MergeTriggerVariables.IContributorExtendedInfo.GetBranchInfos(RepId repId, List<long> brIds)
            {
                IBranchHandler branchHandler = (IBranchHandler)
                    ServiceGarage.Get().FindExternalService("BranchHandler");
                return branchHandler.GetBranchInfos(repId, brIds);
            }
            string MergeTriggerVariables.IContributorExtendedInfo.GetFullServer()
            {
                return ServerSettings.Get().GetFullServer();
            }
        }

        /// <summary>
        /// One instance is shared by all merge trigger calls; it holds no fields, so sharing it
        /// carries no state between calls.
        /// </summary>
        static MergeContributorExtendedInfo mMergeContributorExtendedInfo = new MergeContributorExtendedInfo();

        #endregion

    }
}

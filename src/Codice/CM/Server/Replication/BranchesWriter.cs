/*
 * Replicates branches from a source package into a destination repository. Branches whose source
 * object is marked absent in the destination are collected for creation, while present ones go to
 * the heads pusher for reconciliation. The branches to create then get their changeset ids
 * translated to destination ids and their parent ids resolved by ParentIdTranslator.
 * BranchNameChecker then checks their names and renames any that clash with names already stored
 * under the same parent. Finally new BranchInfo objects are built and saved in one block-store
 * call; the parent translator must resolve before name checking and writing, since both read its
 * map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

using DBQueryFactory = Codice.CM.Data.DataQueryFactory;

namespace Codice.CM.Server.Replication
{
    internal static class BranchesWriter
    {
        /// <summary>
        /// Returns the destination BranchInfo objects created, or an empty list when every package
        /// branch already exists. Existing branches are not returned; they are only handed to
        /// headsPusher. Throws CmException when a branch or a needed parent cannot be linked.
        /// </summary>
        internal static List<BranchInfo> WriteBranches(
            RepId repId,
            IList packageBranches,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            RepObjectReplicated repObjBuilder,
            HeadsPusher headsPusher,
            ReplicatedDataInfo replicatedData,
            HashSet<long> completedCsetBranches,
            ReplicationProgress progress)
        {
            // The first total counts every package branch; it is reset below once the number of
            // branches to create is known.
            progress.SetTotal(packageBranches.Count);

            List<BranchInfo> branchesToWrite = new List<BranchInfo>();
            ProcessBranches(
                repId, packageBranches, objTranslator,
                headsPusher, branchesToWrite, completedCsetBranches);

            // Two progress units per branch to create, with the same progress object passed on to
            // SaveBranches.
            progress.SetTotal(branchesToWrite.Count * 2);

            // Nothing to create, so the translation, parent, name and database steps are all
            // skipped.
            if (branchesToWrite.Count == 0)
                return branchesToWrite;

            // Rewrites each branch's Changeset in place from a source object id to a destination
            // changeset id, or to -1 when none can be found.
            TranslateBranchesChangesets(
                repId, branchesToWrite, objTranslator, csetTranslator);

            // Parent translation must run before CheckNames and the private WriteBranches, because
            // both call GetTranslatedId, whose dictionary indexer throws KeyNotFoundException for
            // an unresolved id.
            ParentIdTranslator parentIdTranslator = new ParentIdTranslator();
            parentIdTranslator.ResolveTranslations(branchesToWrite, objTranslator);

            // May change brInfo.Name on branches whose name already exists under the same
            // destination parent; the private WriteBranches then copies the renamed name.
            BranchNameChecker.CheckNames(
                repId, branchesToWrite, replicatedData, parentIdTranslator);

            return WriteBranches(
                repId, branchesToWrite, objTranslator,
                repObjBuilder, replicatedData, parentIdTranslator, progress);
        }

        /// <summary>
        /// Splits the package: branches whose source object has bExists false are queued in
        /// branchesToWrite for creation, and the rest are reported to headsPusher as existing. A
        /// branch with no source object aborts the whole call with an exception.
        /// </summary>
        static void ProcessBranches(
            RepId repId,
            IList packageBranches,
            ObjectTranslator objTranslator,
            HeadsPusher headsPusher,
            IList<BranchInfo> branchesToWrite,
            HashSet<long> completedCsetBranches)
        {
            foreach (BranchInfo brInfo in packageBranches)
            {
                ReplicatedObjectInfoPusher replBr = objTranslator.GetSrcObj(brInfo.Id);

                if (PusherObjectOperator.IsNull(ref replBr))
                    throw BuildMissingBranchError(brInfo);

                if (!replBr.bExists)
                {
                    mLog.InfoFormat(
                        "Branch {0} ({1}) doesn't exist, cloning",
                        brInfo.Name, replBr.GUID.ToString());
                    // The continue skips the existing-branch path below, so a branch queued for
                    // creation never reaches headsPusher.
                    branchesToWrite.Add(brInfo);
                    continue;
                }

                // Write permission on the existing destination branch is checked only when its id
                // is in completedCsetBranches; other existing branches are reconciled without this
                // check.
                if (completedCsetBranches.Contains(brInfo.Id))
                {
                    ReplicationPermissionChecker.
                        CheckReplicateWritePermission(repId, replBr.ObjectId);
                }

                mLog.InfoFormat(
                    "Branch {0} ({1}) already exists, reconciling",
                    brInfo.Name, replBr.GUID.ToString());
                headsPusher.AddExistingBranch(brInfo);
            }
        }

        /// <summary>
        /// Resolves each branch's Changeset in two passes. The first pass uses what the changeset
        /// translator already knows (source object id mapping, then the GUID cache) and collects
        /// the rest. One query then loads the collected destination changesets, and the second pass
        /// resolves them by GUID. A branch whose changeset cannot be found gets -1 and a warning
        /// instead of an error.
        /// </summary>
        static void TranslateBranchesChangesets(
           RepId repId,
           List<BranchInfo> branches,
           ObjectTranslator objTranslator,
           ChangesetTranslator csetTranslator)
        {
            List<long> dstCsetsObjIds = new List<long>();
            List<BranchInfo> completeBranches = new List<BranchInfo>();

            foreach (BranchInfo brInfo in branches)
            {
                long csetId = csetTranslator.GetDestinationChangesetIdFromSourceObjectId(brInfo.Changeset);
                // -1 from the translator means no mapping for this source object id; any other
                // value is already a destination id.
                if (csetId != -1)
                {
                    brInfo.Changeset = csetId;
                    continue;
                }

                ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(brInfo.Changeset);

                // A changeset with no source object, or one absent in the destination, leaves the
                // branch with Changeset -1.
                if (PusherObjectOperator.IsNull(ref replCset) || !replCset.bExists)
                {
                    mLog.WarnFormat(
                        "The branch {0} ({1}) is pointing to a not existing changeset {2}",
                        brInfo.Name, brInfo.GUID, replCset.GUID);
                    brInfo.Changeset = -1;
                    continue;
                }

                if (csetTranslator.IsDestinationChangesetIdCached(replCset.GUID))
                {
                    brInfo.Changeset =
                        csetTranslator.GetDestinationChangesetIdFromGuid(replCset.GUID);
                    continue;
                }

                // Deferred: the destination object id is batched so LoadPendingDstChangesets runs
                // a single query for all such branches.
                dstCsetsObjIds.Add(replCset.ObjectId);
                completeBranches.Add(brInfo);
            }

            if (completeBranches.Count == 0)
                return;

            // Fills the translator's GUID cache that the second pass reads.
            LoadPendingDstChangesets(repId, dstCsetsObjIds, csetTranslator);

            foreach (BranchInfo brInfo in completeBranches)
            {
                // brInfo.Changeset still holds the source object id here, since the first pass
                // left these branches unchanged.
                ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(brInfo.Changeset);

                // Still missing after the load means the query returned no changeset for that
                // object id.
                if (!csetTranslator.IsDestinationChangesetIdCached(replCset.GUID))
                {
                    mLog.WarnFormat(
                        "The branch {0} ({1}) is pointing to a not existing changeset {2}",
                        brInfo.Name, brInfo.GUID, replCset.GUID);
                    brInfo.Changeset = -1;
                    continue;
                }

                brInfo.Changeset = csetTranslator.GetDestinationChangesetIdFromGuid(replCset.GUID);
            }
        }

        /// <summary>
        /// Caches GUID to destination changeset id for each changeset returned by one query over
        /// the given object ids; ids the query does not return stay uncached.
        /// </summary>
        static void LoadPendingDstChangesets(
            RepId repId,
            List<long> dstCsetsObjIds,
            ChangesetTranslator csetTranslator)
        {
            IList<ChangesetInfo> dstCsets = DBQueryFactory.Get().GetChangesets(repId, dstCsetsObjIds);
            foreach (ChangesetInfo dstCset in dstCsets)
            {
                csetTranslator.CacheDstCsetId(dstCset.GUID, dstCset.ChangesetId);
            }
        }

        /// <summary>
        /// Builds a fresh destination BranchInfo per branch from the possibly renamed name, the
        /// translated parent and the translated changeset, lets repObjBuilder fill the replicated
        /// object fields, and saves all of them in one SaveBranches call under the replication log
        /// id. The source BranchInfo, not the new one, is recorded in
        /// replicatedData.CreatedBranches. The returned list keeps the order of branchesToWrite.
        /// </summary>
        static List<BranchInfo> WriteBranches(
            RepId repId,
            IList<BranchInfo> branchesToWrite,
            ObjectTranslator objTranslator,
            RepObjectReplicated repObjBuilder,
            ReplicatedDataInfo replicatedData,
            ParentIdTranslator parentIdTranslator,
            ReplicationProgress progress)
        {
            List<BranchInfo> result = new List<BranchInfo>();

            foreach (BranchInfo brInfo in branchesToWrite)
            {
                // A source object is present for each branch here, because ProcessBranches already
                // threw for any that lacked one.
                ReplicatedObjectInfoPusher replBranch = objTranslator.GetSrcObj(brInfo.Id);

                BranchInfo newBrInfo = new BranchInfo();
                newBrInfo.Name = brInfo.Name;
                newBrInfo.ParentBranch = parentIdTranslator.GetTranslatedId(brInfo.ParentBranchId);
                newBrInfo.Name = brInfo.Name;
                newBrInfo.Changeset = brInfo.Changeset;

                // The source id, comment and UTC timestamp are carried over from the package
                // branch.
                repObjBuilder.FillRepObject(
                    newBrInfo, replBranch, brInfo.Id,
                    string.Empty, brInfo.Comment, brInfo.UtcTimeStamp);

                result.Add(newBrInfo);

                // CreatedBranches is created lazily, so it stays null when no branch is written.
                if (replicatedData.CreatedBranches == null)
                    replicatedData.CreatedBranches = new ArrayList();

                replicatedData.CreatedBranches.Add(brInfo);
            }

            // Saving happens after the loop, so an exception inside the loop means this method
            // saves nothing.
            DataStoreFactory.GetBlockStore().SaveBranches(
                repId, result, repObjBuilder.ReplicationLogId, progress);

            return result;
        }

        /// <summary>
        /// Logs and returns the exception; the caller throws it, so the log entry precedes the
        /// throw.
        /// </summary>
        static CmException BuildMissingBranchError(BranchInfo brInfo)
        {
            mLog.ErrorFormat(
                "Branch {0} (id:{1}) doesn't exist!!!",
                brInfo.Name, brInfo.Id);
            return new CmException("REPLICATION_BR_CANTBELINKED",
                new object[] { brInfo.Name, brInfo.Id });
        }

        /// <summary>
        /// Maps each source parent branch id to a destination parent id. -1 stays -1, a parent
        /// already in the destination maps to its object id, and a parent created in the same batch
        /// maps to the id the object translator gives it. The map is filled once by
        /// ResolveTranslations and read afterwards through GetTranslatedId.
        /// </summary>
        class ParentIdTranslator
        {
            internal void ResolveTranslations(
                List<BranchInfo> branches,
                ObjectTranslator objTranslator)
            {
                foreach (BranchInfo brInfo in branches)
                {
                    // All branches share one map, so siblings with the same parent are resolved
                    // only once.
                    ResolveTranslation(brInfo, objTranslator, branches, mParentIdTranslations);
                }
            }

            static void ResolveTranslation(
                BranchInfo brInfo,
                ObjectTranslator objTranslator,
                IList<BranchInfo> branchesToWrite,
                Dictionary<long, long> parentIdTranslations)
            {
                // Already resolved for a sibling with the same parent; Dictionary.Add below would
                // otherwise throw on the duplicate key.
                if (parentIdTranslations.ContainsKey(brInfo.ParentBranchId))
                    return;

                // -1 means no parent and is mapped to itself so GetTranslatedId still finds it.
                if (brInfo.ParentBranchId == -1)
                {
                    parentIdTranslations.Add(brInfo.ParentBranchId, -1);
                    return;
                }

                ReplicatedObjectInfoPusher parentBranch =
                    objTranslator.GetSrcObj(brInfo.ParentBranchId);

                if (PusherObjectOperator.IsNull(ref parentBranch))
                    throw BuildMissingBranchParentError(
                        brInfo, objTranslator.GetSrcObj(brInfo.Id));

                // A reference entry that does not exist in the destination cannot serve as the
                // parent of a cloned branch.
                if (parentBranch.bIsReference && !parentBranch.bExists)
                    throw BuildNotExistingParentBranchError(
                        brInfo, objTranslator.GetSrcObj(brInfo.Id));

                long parentBranchId = parentBranch.ObjectId;

                // A non-negative ObjectId is taken as the parent's id in the destination.
                if (parentBranchId > -1)
                {
                    parentIdTranslations.Add(brInfo.ParentBranchId, parentBranchId);
                    return;
                }

                // Otherwise the parent must be one of the branches created in this same call; the
                // check is a linear scan of the batch.
                if (!ContainsBranch(brInfo.ParentBranch, branchesToWrite))
                    throw BuildNotReplicatedParentBranchError(
                        brInfo,
                        objTranslator.GetSrcObj(brInfo.Id),
                        parentBranch);

                // Example: a parent with ObjectId -1 that is also in branchesToWrite gets its id
                // from GetDstObjectId, stored under the child's ParentBranchId.
                parentBranchId = objTranslator.GetDstObjectId(brInfo.ParentBranch, parentBranch);
                parentIdTranslations.Add(brInfo.ParentBranchId, parentBranchId);
            }

            /// <summary>
            /// Throws KeyNotFoundException when parentId was never resolved, so ResolveTranslations
            /// must have covered every branch whose parent is asked for.
            /// </summary>
            internal long GetTranslatedId(long parentId)
            {
                return mParentIdTranslations[parentId];
            }

            /// <summary>
            /// Used when the parent has no destination object id and is not in the batch; the log
            /// shows both GUIDs, the exception only the child's.
            /// </summary>
            static CmException BuildNotReplicatedParentBranchError(
                BranchInfo brInfo,
                ReplicatedObjectInfoPusher replBr,
                ReplicatedObjectInfoPusher parentReplBr)
            {
                mLog.ErrorFormat(
                    "Parent Branch {0} (guid:{4}) is not replicated!!!." +
                    "The branch {1} (id:{2} guid:{3}) cannot be linked.",
                    brInfo.ParentBranch, brInfo.Name, brInfo.Id, replBr.GUID, parentReplBr.GUID);
                return new CmException("REPLICATION_BR_PARENT_CANTBELINKED",
                    new object[] { brInfo.ParentBranch, brInfo.Name, brInfo.Id, replBr.GUID });
            }

            /// <summary>
            /// Used when the translator has no source object for the parent id.
            /// </summary>
            static CmException BuildMissingBranchParentError(
                BranchInfo brInfo,
                ReplicatedObjectInfoPusher replBr)
            {
                mLog.ErrorFormat(
                    "Parent Branch {0} doesn't exist!!!." +
                    "The branch {1} (id:{2} guid:{3}) cannot be linked.",
                    brInfo.ParentBranch, brInfo.Name, brInfo.Id, replBr.GUID);
                return new CmException("REPLICATION_BR_PARENT_CANTBELINKED",
                    new object[] { brInfo.ParentBranch, brInfo.Name, brInfo.Id, replBr.GUID });
            }

            /// <summary>
            /// Used when the parent is a reference marked as not existing.
            /// </summary>
            static CmException BuildNotExistingParentBranchError(
                BranchInfo brInfo, ReplicatedObjectInfoPusher replBr)
            {
                mLog.ErrorFormat(
                    "The parent of branch to clone {0} ({1}) doesn't exist. Aborting",
                    brInfo.Name, replBr.GUID.ToString());
                return new CmException("REPLICATION_PARENTBRANCHDOESNTEXIST",
                    new object[] { brInfo.Name, replBr.GUID.ToString() });
            }

            /// <summary>
            /// Compares each branch's source Id with srcBrId; an empty list gives false.
            /// </summary>
            static bool ContainsBranch(long srcBrId, IList<BranchInfo> branchesToWrite)
            {
                foreach (BranchInfo br in branchesToWrite)
                {
                    if (br.Id == srcBrId)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Keyed by source parent branch id, with each key added at most once thanks to the
            /// ContainsKey guard.
            /// </summary>
            Dictionary<long, long> mParentIdTranslations = new Dictionary<long, long>();
        }

        /// <summary>
        /// Renames each branch to create whose name already exists in the destination under the
        /// same translated parent to the first free name-N, and records the rename as a message in
        /// replicatedData.
        /// </summary>
        static class BranchNameChecker
        {
            internal static void CheckNames(
                RepId repId,
                List<BranchInfo> branches,
                ReplicatedDataInfo replicatedData,
                ParentIdTranslator parentIdTranslator)
            {
                // Pairs each name with its destination parent id, since names only clash under the
                // same parent.
                List<BranchName> branchesNames = GetBranchesNames(branches, parentIdTranslator);

                List<BranchName> existingBrNames =
                    DBQueryFactory.Get().GetExistingBranchesNames(repId, branchesNames);

                // One query covers the whole batch; when it finds no clash, nothing is renamed and
                // no per-name query runs.
                if (existingBrNames.Count == 0)
                    return;

                foreach (BranchInfo brInfo in branches)
                {
                    long parentId = parentIdTranslator.GetTranslatedId(brInfo.ParentBranchId);

                    if (!IsBranchNameInUse(brInfo.Name, parentId, existingBrNames))
                        continue;

                    // Renaming updates the source BranchInfo, which the private WriteBranches
                    // later copies.
                    brInfo.Name = GetNewName(
                        repId, parentId, brInfo.Name, replicatedData);
                }
            }

            /// <summary>
            /// Checks the parent first, then the name with string.Equals, which is ordinal and
            /// case-sensitive; for example main under parent 5 is in use only if main is listed
            /// with parent id 5.
            /// </summary>
            static bool IsBranchNameInUse(
                string branchName, long parentId, IList<BranchName> namesInUse)
            {
                foreach (BranchName brName in namesInUse)
                {
                    if (brName.ParentBranchId != parentId)
                        continue;

                    if (branchName.Equals(brName.Name))
                        return true;
                }

                return false;
            }

            static List<BranchName> GetBranchesNames(
                List<BranchInfo> branches, ParentIdTranslator parentIdTranslator)
            {
                List<BranchName> result = new List<BranchName>(branches.Count);

                foreach (BranchInfo brInfo in branches)
                {
                    BranchName brName = new BranchName();
                    brName.Name = brInfo.Name;
                    // The lookup uses ParentBranchId here, as CheckNames does.
                    brName.ParentBranchId = parentIdTranslator.GetTranslatedId(brInfo.ParentBranchId);
                    result.Add(brName);
                }

                return result;
            }

            /// <summary>
            /// Tries brName-0, brName-1 and so on, querying the database for each until one is
            /// free; the bare name is never retried. Example: if main-0 exists and main-1 does not,
            /// the result is main-1. The rename is logged and added to replicatedData.Messages with
            /// the old and new names.
            /// </summary>
            static string GetNewName(
                RepId repId, long parentBrId, string brName,
                ReplicatedDataInfo replicatedData)
            {
                string testingNewName = brName;
                int nameCount = 0;
                do
                {
                    // Invariant culture keeps the numeric suffix free of culture-specific
                    // formatting.
                    testingNewName = string.Format(
                        CultureInfo.InvariantCulture, "{0}-{1}", brName, nameCount++);
                }
                while (ExistsBranchName(repId, parentBrId, testingNewName));

                mLog.InfoFormat(
                    "A branch named {0} (parent:{1}) already exist, the branch will be renamed to {2}",
                    brName, parentBrId, testingNewName);

                // Messages is created lazily, like CreatedBranches.
                if (replicatedData.Messages == null)
                    replicatedData.Messages = new ArrayList();

                replicatedData.Messages.Add(new PlasticMessage(
                    "REPLICATION_MSG_BRANCH_RENAMED", new string[] { brName, testingNewName }));

                return testingNewName;
            }

            /// <summary>
            /// True when the database already holds a branch with this exact name under parentBrId.
            /// </summary>
            static bool ExistsBranchName(RepId repId, long parentBrId, string brName)
            {
                BranchInfo brInfo =
                    DBQueryFactory.Get().GetBranchByNameAndParent(
                        repId, brName, parentBrId);
                return brInfo != null;
            }
        }

        /// <summary>
        /// Shared by the writer and its nested classes, under the Replication logger name.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}

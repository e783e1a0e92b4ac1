/*
 * Creates, looks up, renames and deletes branches in a repository. Branches form a tree: each has
 * a parent id, -1 for a top-level branch, and names are unique only among siblings. Full names are
 * built by joining ancestors with "/". Creating a branch first resolves its base changeset, then
 * locks it, then checks the name is free and creates the branch through the security object
 * creator. BranchSearch does the reverse lookup, walking a slash path from the root one segment at
 * a time. GetMainBranch depends on the garage passed to SetGarage.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Cloud;


namespace Codice.CM.Server
{
    public class BranchHandler :
        MarshalByRefObject,
        IChain,
        IBranchHandler,
        ICmService
    {
        private IBranchHandler mChained = null;
        private ServiceGarage mGarage = null;
        bool mbIsInitialized = false;

        #region MarshalByRefObject methods

        /// <summary>
        /// Returning null gives this remoted object no lease, so it lives for as long as the host
        /// process runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion


        #region IChain methods

        /// <summary>
        /// Keeps only the first object offered under "IBranchHandler"; later calls leave it
        /// unchanged.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IBranchHandler" && mChained == null)
                mChained = (IBranchHandler)dst;
        }

        #endregion

        #region IBranchHandler methods

        public BranchInfo CreateBranch(BranchInfo info)
        {
            // Uses the current full timestamp as the creation time.
            return CreateBranch(info, (ulong)SystemDateTime.GetFullTimestamp());
        }

        public BranchInfo CreateBranch(
            BranchInfo brInfo,
            ulong utcTimeTicks)
        {
            // The base changeset is resolved before the lock, so the lock applies to the changeset
            // actually chosen, not to the -1 placeholder from the request.
            long csetId =
                GetBaseChangeset(brInfo.RepId, brInfo.Changeset, brInfo.ParentBranch);
            ChangesetManager.LockChangeset(
                                    brInfo.RepId,
                                    csetId,
                                    false);

            // A fresh GUID is generated here, so every branch created through this path gets its
            // own identity.
            return DoCreateBranch(brInfo.RepId,
                csetId,
                brInfo.Name, brInfo.ParentBranch,
                Guid.NewGuid(), brInfo.Comment,
                utcTimeTicks);
        }

        public bool CheckBranchExists(BranchInfo info)
        {
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchByNameAndParent(
                                                        info.RepId,
                                                        info.Name,
                                                        info.ParentBranch);
            return brInfo != null;
        }

        /// <summary>
        /// Creates the top-level "main" branch on changeset 0 with the fixed main-branch GUID. It
        /// goes through DoCreateBranch, so calling it when "main" already exists at the top level
        /// throws BRANCH_ALREADY_EXISTS.
        /// </summary>
        public static BranchInfo CreateMainBranch(RepId repId)
        {
            return DoCreateBranch(
                repId, 0, "main", -1, InternalGuids.MainBranch,
                "main branch", (ulong)SystemDateTime.GetFullTimestamp());
        }

        public BranchInfo[] GetChildBranches(RepId repId, long branchId)
        {
            List<BranchInfo> brInfoList =
                DataQueryFactory.Get().GetChildBranches(repId, branchId);

            return brInfoList.ToArray();
        }

        public void DeleteBranch(RepId repId, long branchId)
        {
            // The checks run in a fixed order: the branch must exist, have no child branches, and
            // have no changesets. The first check that fails decides which exception is thrown.
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(repId, branchId);

            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            BranchInfo[] children = GetChildBranches(repId, branchId);
            if (children != null && children.Length != 0)
                throw new CmException("CANT_REMOVE_BRANCH_WITH_CHILD_BRANCHES");

            if (!DataQueryFactory.Get().IsBranchEmpty(repId, branchId))
                throw new CmException("CANT_REMOVE_BRANCH_WITH_CHANGESETS");

            // Removes the branch data, then its secured-path references, then its partial-usage
            // entry for the current organization. The name for the audit entry comes from brInfo,
            // read before deletion.
            DataStoreFactory.Get().DeleteBranchFull(repId, branchId);
            DataStoreFactory.GetSecuredPathStore().RemoveBranchReferences(repId, branchId);
            ServerPartialUsage.RemoveBranch(OrganizationContext.GetCurrentOrganization(), repId);

            Audit.Log.Write(
                Audit.OperationType.Deletion,
                repId, "Branch deleted: {0} ({1})",
                brInfo.Name, branchId);
        }

        public void RenameBranch(RepId id, long branchId, string newName)
        {
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(id, branchId);
            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            // Uniqueness is checked only among siblings under the same parent, so the same name
            // may exist under a different parent.
            BranchInfo exists = DataQueryFactory.Get().GetBranchByNameAndParent(id, newName, brInfo.ParentBranchId);
            if (exists != null)
                throw new CmException("BRANCH_ALREADY_EXISTS", newName);

            string oldName = brInfo.Name;

            DataStoreFactory.Get().RenameBranch(id, branchId, newName);

            Audit.Log.Write(Audit.OperationType.Update, id,
                "Branch '{0}' renamed to '{1}' ({2})", oldName, newName, branchId);
        }

        /// <summary>
        /// Resolves the GUID to an id and delegates, so the result also carries the full path name.
        /// </summary>
        public BranchInfo GetBranchInfo(RepId repId, Guid brGuid)
        {
            long brId = DataQueryFactory.Get().GetObjectIdFromGuid(
                repId, brGuid, ObjectType.Branch);

            return GetBranchInfo(repId, brId);
        }

        /// <summary>
        /// Replaces the stored short name with the full path. For example, a top-level "main"
        /// becomes "/main", and "task1" whose parent's full name is "/main" becomes "/main/task1".
        /// </summary>
        public BranchInfo GetBranchInfo(RepId repId, long branchId)
        {
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(repId, branchId);
            if (brInfo == null)
                return null;

            string brName = GetBranchName(repId, brInfo.Name, brInfo.ParentBranchId);
            brInfo.Name = brName;

            return brInfo;
        }

        public List<BranchInfo> GetBranchInfos(RepId repId, List<long> brIds)
        {
            // Returns the names as the query supplies them, without the full-path rewrite applied
            // by GetBranchInfo.
            return DataQueryFactory.Get().GetBranchInfos(repId, brIds);
        }

        public BranchInfo GetBranchInfoByName(RepId repId, string branchName)
        {
            return BranchSearch.ByName(DataQueryFactory.Get(), repId, branchName);
        }

        public BranchInfo[] GetBranchList(RepId repId)
        {
            List<BranchInfo> res = DataQueryFactory.Get().GetBranchInfoList(repId);
            // An empty repository yields null rather than an empty array, so callers must check
            // for null.
            if (res == null || res.Count == 0)
                return null;
            return res.ToArray();
        }

        public MergeLink[] GetBranchHistory(RepId repId, long branchId)
        {
            List<MergeLink> history = new List<MergeLink>();

            Guid guid = DataQueryFactory.Get().GetGuidFromObjectId(
                repId, branchId, ObjectType.Branch);

            // The first entry is a synthetic link whose source is the changeset the branch starts
            // from and whose destination is -1. It marks the branch base, and it is omitted when
            // no parent changeset is found.
            MergeLink firstCSet = new MergeLink();
            ChangesetInfo parentCSet =
                DataQueryFactory.Get().GetParentChangesetForBranch(repId, guid);

            if (parentCSet != null)
            {
                firstCSet.SrcCsetId = parentCSet.ChangesetId;
                firstCSet.DstCsetId = -1;
                history.Add(firstCSet);
            }

            MergeLink[] links = DataQueryFactory.Get().GetAllMergeLinks(repId, branchId);
            if (links != null)
                history.AddRange(links);

            return history.ToArray();
        }

        /// <summary>
        /// Builds the full name recursively through the stored parent name. A parent whose name
        /// comes back null or empty throws CANT_FIND_PARENT_BRANCH rather than producing a path
        /// with a missing part.
        /// </summary>
        static string GetBranchName(RepId repId, string name, long parentId)
        {
            if (parentId == -1)
                return "/" + name;

            string parentName =
                DataQueryFactory.Get().GetFullBranchName(repId, parentId);

            if (string.IsNullOrEmpty(parentName))
                throw new CmException("CANT_FIND_PARENT_BRANCH", name, parentId, repId);

            return parentName + "/" + name;
        }

        public BranchInfo GetMainBranch(RepId repId)
        {
            // Needs SetGarage to have been called first, because the item handler is looked up in
            // the stored garage.
            IItemHandler itemHandler =
                (IItemHandler)mGarage.FindService("ItemHandler");

            // Finds the main branch as the branch that holds the first revision of the root,
            // rather than by name, so renaming it does not affect this lookup.
            long objId =
                DataQueryFactory.Get().GetObjectIdFromGuid(
                    repId, InternalGuids.RootFirstRev, ObjectType.Revision);

            RevisionInfo rev = itemHandler.GetRevisionInfo(repId, objId);

            return GetBranchInfo(repId, rev.BranchId);
        }

        public void UpdateBranchHead(
            RepId repId,
            long branchId,
            long changesetId)
        {
            // Only the branch's existence is checked here; the changeset id is passed to the store
            // as given.
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(repId, branchId);
            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            DataStoreFactory.Get().UpdateBranchHead(repId, branchId, changesetId);
        }

        public bool IsBranchEmpty(RepId repId, long branchId)
        {
            // A missing branch throws BR_NOT_FOUND instead of being reported as empty.
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(repId, branchId);
            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", branchId);

            return DataQueryFactory.Get().IsBranchEmpty(repId, branchId);
        }
        #endregion

        static BranchInfo DoCreateBranch(
            RepId repId,
            long csetId,
            string name,
            long parentId,
            Guid guid,
            string comment,
            ulong utcTimeTicks)
        {
            // The helper returns true when a branch with this name already exists under the
            // parent, which is the case that throws.
            if (CheckBranchDoesntExist(repId, name, parentId))
                throw new CmException("BRANCH_ALREADY_EXISTS", name);

            BranchInfo brInfo =
                SecurityManager.SecurityFactory.GetObjectCreator().CreateBranch(repId,
                    csetId, name, parentId, guid, comment,
                    utcTimeTicks,
                    CmCallContext.Current.GetAuthor());

            // The returned object is overwritten with the resolved base changeset and the branch's
            // full path name, so callers see the same form GetBranchInfo returns.
            brInfo.Changeset = csetId;
            brInfo.Name = ResolveBranchName.GetBranchName(repId, brInfo.Id);

            Audit.Log.Write(Audit.OperationType.Creation,
                repId, "New branch: {0} ({1})",
                brInfo.Name, brInfo.Id);

            return brInfo;
        }

        static bool CheckBranchDoesntExist(RepId repId, string name, long parentId)
        {
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchByNameAndParent(repId, name, parentId);
            return brInfo != null;
        }

        /// <summary>
        /// Picks the changeset a new branch starts from. An explicit id of 0 or more is verified to
        /// exist and used as given, and ids below -1 are rejected. For -1 the base is 0 under no
        /// parent, or else the parent's last changeset. For example, csetId -1 with parent 5 whose
        /// last changeset is 12 yields 12.
        /// </summary>
        static long GetBaseChangeset(RepId repId, long csetId, long parentId)
        {
            if (csetId > -1)
            {
                ExistingCsetChecker.CheckChangesetExists(repId, csetId,
                    "CS_NOT_FOUND");
                return csetId;
            }

            if (csetId < -1)
                throw new Exception("SHELVE_IS_NOT_A_VALID_BRANCH_BASE");

            // -1 with parent -1 (creating main), then 0 (the first changeset)
            if (parentId == -1)
                return 0;

            long lastCset = DataQueryFactory.Get().GetLastChangesetOnBranch(repId, parentId);

            if (lastCset > -1)
                return lastCset;

            mLog.ErrorFormat("Last cset for branch {0} (rep:{1}) was not found.", parentId, repId);

            // Let's check that the branch exists or else we are deleting its head and we are doing something very wrong.
            BranchInfo parent = DataQueryFactory.Get().GetBranchInfo(repId, parentId);

            if (parent == null)
                throw new CmException("PARENT_BRANCH_NOT_FOUND", parentId);

            // The branch was just found so if now the head doesn't exist then we are deleting its head
            // and this condition shouldn't happen.
            if (parent.Changeset > -1)
            {
                mLog.InfoFormat("The branch {0} (rep:{1}) exists and has a valid head {2}.", parentId, repId, parent.Changeset);
                return parent.Changeset;
            }

            mLog.ErrorFormat("The branch {0} (rep:{1}) exists but it doesn't have head.", parentId, repId);

            throw new CmException(
                "PARENT_BRANCH_WITHOUT_HEAD",
                parentId
            );
        }

        #region ICmService Members

        public void SetGarage(ServiceGarage garage)
        {
            mGarage = garage;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void InitService()
        {
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;
        }

        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        #endregion

        static readonly LogWrapper.ILog mLog =
            LogWrapper.LogManager.GetLogger("BranchHandler");
    }

    /// <summary>
    /// Resolves a branch name that is either a bare top-level name or a slash path from the root.
    /// </summary>
    public static class BranchSearch
    {
        public static BranchInfo ByName(
            IDataQuery dataQuery,
            RepId repId,
            string branchName)
        {
            BranchInfo brInfo = null;

            // A name with no "/" is looked up only among top-level branches, so "task1" does not
            // find "/main/task1".
            if (branchName.IndexOf('/', 0) == -1)
            {
                return dataQuery.GetBranchByNameAndParent(
                    repId, branchName, -1);
            }

            //full branch path with parents specified
            string[] brSegments =
                branchName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            long parent = -1;
            foreach (string segment in brSegments)
            {
                brInfo = dataQuery.GetBranchByNameAndParent(repId, segment, parent);

                if (brInfo == null)
                    return null;

                parent = brInfo.Id;
            }

            // Reached when the path has no segments, such as "/", which splits into nothing and so
            // finds no branch.
            if (brInfo == null)
                return null;

            //change the branch name to what is expected
            brInfo.Name = branchName;

            return brInfo;
        }
    }
}

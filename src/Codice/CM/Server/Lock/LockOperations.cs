/*
 * Locks and unlocks repository items through a lock handler that may run locally or on another
 * server. Locking first checks that the branch exists and has a head changeset, then locks that
 * changeset and the branch and loads the head tree. It rejects the request if any item is out of
 * date against that tree. Only then are item ids turned into GUIDs and passed to the handler with
 * the workspace name. Unlocking skips those checks and only resolves ids to GUIDs before calling
 * the handler.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Lock
{
    internal static class LockOperations
    {
        /// <summary>
        /// A null or empty item list returns before any query runs or any lock is taken.
        /// </summary>
        internal static void LockExtendedItems(RepId repId, ExtendedLockRepSource lockSource)
        {
            if (lockSource.LockItems == null || lockSource.LockItems.Length == 0)
                return;

            BranchInfo branchInfo =
                DataQueryFactory.Get().GetBranchInfo(repId, lockSource.BranchId);
            if (branchInfo == null)
                throw new CmException("BR_NOT_FOUND", new object[] { lockSource.BranchId });

            // A changeset of -1 marks a branch with no head, so there is no tree to check items
            // against.
            if (branchInfo.Changeset == -1)
                throw new CmException("BRANCH_WITH_NO_HEAD", new object[] { branchInfo.Name });

            // The changeset is locked first, then the branch, and both before the tree at that
            // changeset is loaded for the out-of-date check.
            ChangesetManager.LockChangeset(repId, branchInfo.Changeset, false);
            TransactionManager.Get().Locker.LockBranch(repId, lockSource.BranchId, false);

            TreeNode rootNode =
                DataQueryFactory.Get().GetChangesetTree(repId, branchInfo.Changeset, false, "/");
            if (rootNode == null)
                throw new CmException("BRANCH_HEAD_NOT_FOUND", new object[]
                {
                    branchInfo.Name,
                    branchInfo.Changeset
                });

            OutOfDateSearcher outOfDateSearcher = new OutOfDateSearcher(rootNode);
            // The first out-of-date item aborts the whole request, so nothing reaches the handler
            // unless every item is current.
            foreach (ExtendedLockRepItem item in lockSource.LockItems)
            {
                if (outOfDateSearcher.IsOutOfDate(item.ItemId,
                        item.LoadedRevId, item.CopiedRevId, item.CmPath))
                {
                    throw new CmException("ITEM_LOCK_OUT_OF_DATE", new object[] { item.CmPath });
                }
            }

            LockItem[] lockItems = ResolveLockItems(repId, lockSource.LockItems,
                item => item.ItemId, item => item.CmPath);

            ILockHandler lockHandler = GetLockHandler(lockSource.LockServer);
            lockHandler.Lock(lockItems, lockSource.WorkspaceName);
        }

        /// <summary>
        /// Unlocking needs only the GUIDs and paths; no branch or out-of-date checks are made.
        /// </summary>
        internal static void UnlockItems(RepId repId, string lockServer, LockRepItem[] lockItems)
        {
            if (lockItems == null || lockItems.Length == 0)
                return;

            LockItem[] lockItemsRes = ResolveLockItems(repId, lockItems, item => item.ItemId, item => item.CmPath);

            ILockHandler lockHandler = GetLockHandler(lockServer);
            lockHandler.UnLock(lockItemsRes);
        }

        /// <summary>
        /// Resolves every item id with one batch query and reads the result by index, so guids[i]
        /// pairs with lockItems[i]. An empty GUID for any item throws ITEM_NOT_FOUND with that id,
        /// and nothing is returned.
        /// </summary>
        static LockItem[] ResolveLockItems<T>(RepId repId, T[] lockItems, Func<T, long> getItemId, Func<T, string> getCmPath)
        {
            long[] itemIds = GetItemIdsFromLockRepItems(lockItems, getItemId);

            Guid[] guids = DataQueryFactory.Get().GetItemGuidsFromItemIds(repId, itemIds);

            LockItem[] lockItemsResolved = new LockItem[lockItems.Length];
            for (int i = 0; i < lockItems.Length; i++)
            {
                if (guids[i] == Guid.Empty)
                    throw new CmException("ITEM_NOT_FOUND", new object[] { itemIds[i] });

                lockItemsResolved[i] = new LockItem(guids[i], getCmPath(lockItems[i]));
            }

            return lockItemsResolved;
        }

        static long[] GetItemIdsFromLockRepItems<T>(T[] lockItems, Func<T, long> getItemId)
        {
            long[] result = new long[lockItems.Length];
            for (int i = 0; i < lockItems.Length; i++)
            {
                result[i] = getItemId(lockItems[i]);
            }

            return result;
        }

        /// <summary>
        /// An empty lock server name, or one that parses as local-only, uses the handler registered
        /// in this process. Any other name goes through the service locator, which returns the
        /// handler locally or remotely.
        /// </summary>
        static ILockHandler GetLockHandler(string lockServer)
        {
            var plasticServer = ServiceLocator.GetBuildPlasticServer().FromString(lockServer);
            if (string.IsNullOrEmpty(lockServer) || plasticServer.IsLocalOnly)
                return (ILockHandler)ServiceGarage.Get().FindService("LockHandler");

            return (ILockHandler)ServiceLocator.GetServiceLocallyOrRemotely
                (lockServer, typeof(ILockHandler), "LockHandler", ServiceGarage.Get());
        }
    }
}
